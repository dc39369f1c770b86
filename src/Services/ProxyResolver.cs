/*
 * Checks whether a given URL answers and whether a VPN-like network adapter is up, and stores both
 * results as properties to read after CheckConnectivityAsync completes. A HEAD request with a
 * five-second timeout sets CloudUnreachable, then a scan of active network interfaces sets
 * VpnDetected, and both results are logged.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Tordedex.Services;

public class ProxyResolver
{
    public bool CloudUnreachable { get; private set; }
    public bool VpnDetected { get; private set; }

    public async Task CheckConnectivityAsync(string proxyUrl)
    {
        try
        {
            using var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(5);
            var response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Head, proxyUrl));
            // Any non-2xx status, such as a 405 from a server that rejects HEAD, counts as
            // unreachable; timeouts and network errors land in the catch.
            CloudUnreachable = !response.IsSuccessStatusCode;
        }
        catch
        {
            CloudUnreachable = true;
        }

        VpnDetected = DetectVpn();
        Serilog.Log.Information("[PROXY] Connectivity: reachable={Reachable}, vpn={Vpn}",
            !CloudUnreachable, VpnDetected);
    }

    private static bool DetectVpn()
    {
        try
        {
            // Matching is a case-insensitive substring test on the adapter description, so any up
            // adapter whose description contains one of the four strings counts.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Any(ni => ni.OperationalStatus == OperationalStatus.Up &&
                           (ni.Description.Contains("TAP", System.StringComparison.OrdinalIgnoreCase) ||
                            ni.Description.Contains("TUN", System.StringComparison.OrdinalIgnoreCase) ||
                            ni.Description.Contains("VPN", System.StringComparison.OrdinalIgnoreCase) ||
                            ni.Description.Contains("Cloudflare", System.StringComparison.OrdinalIgnoreCase)));
        }
        catch
        {
            return false;
        }
    }
}
