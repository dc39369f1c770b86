/*
 * Wraps one HttpClient with a 15-second timeout around a fixed proxy base URL, and each request
 * method joins its path onto that base. SetDeviceToken and SetDeviceId write to the client's
 * default headers, so they affect every later request and must be called before the requests that
 * need them.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Tordedex.Helpers;

/// <summary>
/// HTTP client for the Tordedex proxy.
/// </summary>
public class ProxyClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ProxyClient(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
    }

    /// <summary>Set the device token as the Authorization: Bearer header.</summary>
    public void SetDeviceToken(string token)
    {
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", token);
    }

    public void SetDeviceId(string deviceId)
    {
        // Add appends another value rather than replacing one, so the old header is removed first;
        // otherwise a second call would send both ids.
        if (_http.DefaultRequestHeaders.Contains("X-Device-ID"))
            _http.DefaultRequestHeaders.Remove("X-Device-ID");
        _http.DefaultRequestHeaders.Add("X-Device-ID", deviceId);
    }

    public async Task<HttpResponseMessage> PostJsonAsync(
        string path,
        object body,
        CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(body);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        return await _http.PostAsync(_baseUrl + path, content, ct);
    }

    public async Task<HttpResponseMessage> PostMultipartAsync(
        string path,
        MultipartFormDataContent content,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // The linked source cancels when either the caller's token fires or the optional timeout
        // elapses. The client-wide 15-second Timeout still applies, so the shorter of the two
        // limits wins.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (timeout.HasValue) cts.CancelAfter(timeout.Value);
        return await _http.PostAsync(_baseUrl + path, content, cts.Token);
    }

    public async Task<HttpResponseMessage> HeadAsync(string path, CancellationToken ct = default)
    {
        var req = new HttpRequestMessage(HttpMethod.Head, _baseUrl + path);
        return await _http.SendAsync(req, ct);
    }

    public HttpClient GetRawClient() => _http;

    public string BaseUrl => _baseUrl;

    public void Dispose() => _http.Dispose();
}
