namespace Tordedex.Tests;

/// A temp folder that stands in for HOME while a test runs, so nothing reaches the real ~/.tordedex.
public sealed class TempHome : IDisposable
{
    private readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    public string Dir { get; } = Directory.CreateTempSubdirectory("tordedex-test-").FullName;

    public TempHome() => Environment.SetEnvironmentVariable("HOME", Dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        try { Directory.Delete(Dir, true); } catch { }
    }
}
