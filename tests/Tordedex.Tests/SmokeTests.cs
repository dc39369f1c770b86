using Tordedex.Helpers;
using Xunit;

namespace Tordedex.Tests;

public class SmokeTests
{
    [Fact]
    public void Parse()
    {
        Assert.NotNull(typeof(DevEnvLoader));
    }
}
