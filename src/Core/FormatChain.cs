using System.Text.RegularExpressions;

namespace Tordedex.Core;

/// <summary>
/// The "Fast" local formatter: English-only heuristics, no model, a few ms. It drops filler words,
/// capitalizes sentences and a standalone "i", and ends the text with terminal punctuation. It
/// does not restructure or translate; that is Ollama's job further down the chain.
/// </summary>
public class FormatChain
{
    public static FormatChain Shared { get; } = new();

    // A filler takes a comma on either side with it, so "the, uh, thing" becomes "the thing";
    // only spaces and tabs go with it, so line breaks the speaker dictated stay.
    private static readonly Regex Fillers = new(
        @",?[ \t]*\b(?:u+h+m*|u+m+|erm?|a+h+|h+m+|m+h?m+)\b[ \t]*,?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "you know" is only a filler when it is not the verb: "do you know", "you know what I mean"
    // and "you know the answer" keep it.
    private static readonly Regex YouKnow = new(
        @",?[ \t]*(?<!\b(?:do|did|does|don't|didn't|doesn't|would|if|as)\s+)\byou know\b(?!\s+(?:what|how|why|where|who|when|whether|if|that|this|the|a|an|it|him|her|them|me|us|about)\b)[ \t]*,?",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Spaces = new(@"[ \t]{2,}", RegexOptions.Compiled);
    private static readonly Regex LineEdges = new(@"^[ \t]+|[ \t]+$", RegexOptions.Compiled | RegexOptions.Multiline);
    private static readonly Regex SpaceBeforePunct = new(@"[ \t]+([,.!?;:])", RegexOptions.Compiled);
    private static readonly Regex RepeatedComma = new(@",(?:\s*,)+", RegexOptions.Compiled);
    private static readonly Regex LoneI = new(@"\bi\b(?!\.\w)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // A dotted abbreviation ("i.e.", "e.g.") ends no sentence, so the word after it stays lower-case.
    private static readonly Regex SentenceStart = new(@"(?:^|(?<!\b\p{L}\.\p{L})[.!?]\s+|\n\s*)\p{Ll}", RegexOptions.Compiled);

    /// <summary>Runs every regex once so the first real call doesn't pay static-ctor + Regex JIT cost.</summary>
    public void WarmUp() => Format("um so you know i think, uh, it works");

    /// <summary>The cleaned text, or null when there is nothing to give (blank, or fillers only).</summary>
    public string? Format(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        var text = Fillers.Replace(raw, " ");
        text = YouKnow.Replace(text, " ");
        text = RepeatedComma.Replace(text, ",");
        text = SpaceBeforePunct.Replace(text, "$1");
        text = LineEdges.Replace(Spaces.Replace(text, " "), "").Trim().TrimStart(',', ';', ':', '.', ' ');
        // Nothing but fillers and punctuation: nothing to give, the caller tries the next formatter.
        if (!text.Any(char.IsLetterOrDigit)) return null;

        text = LoneI.Replace(text, "I");
        text = SentenceStart.Replace(text, m => m.Value.ToUpperInvariant());

        // A trailing comma/semicolon/colon becomes a full stop; otherwise a stop is added unless
        // the text already ends a sentence (or a quote/bracket closes after it).
        text = text.TrimEnd(',', ';', ':', ' ');
        if (!".!?…\"')]".Contains(text[^1])) text += ".";
        return text;
    }
}
