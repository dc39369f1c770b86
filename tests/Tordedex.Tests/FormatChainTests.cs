using Tordedex.Core;
using Xunit;

namespace Tordedex.Tests;

public class FormatChainTests
{
    [Theory]
    // Fillers out (commas around them too), "i" → "I", sentence capitalized, full stop added.
    [InlineData("um so i think, uh, we should ship it", "So I think we should ship it.")]
    // "you know" goes as a filler but stays as a verb; every sentence gets its capital.
    [InlineData("you know, the build passed. i know you know the answer", "The build passed. I know you know the answer.")]
    // Dictated line breaks survive filler removal; each line starts with a capital.
    [InlineData("the demo is at noon\nhmm i'll bring the slides", "The demo is at noon\nI'll bring the slides.")]
    // "i.e." is no lone "i"; a trailing semicolon becomes the full stop; existing end marks stay.
    [InlineData("it works, i.e. fine;", "It works, i.e. fine.")]
    [InlineData("Are we done?", "Are we done?")]
    // Nothing to give: the caller moves on to the next formatter.
    [InlineData("   ", null)]
    [InlineData("um, uh. hmm", null)]
    public void Format_AppliesTheFastRules(string raw, string? expected)
    {
        Assert.Equal(expected, FormatChain.Shared.Format(raw));
    }
}
