namespace Tordedex.Core;

public class FormatChain
{
    public static FormatChain Shared { get; } = new();
    public void WarmUp() => throw new NotImplementedException();
    public string? Format(string raw) => throw new NotImplementedException();
}
