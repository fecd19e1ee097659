/*
 * Text comparison settings and results: options default to auto encoding, case-sensitive,
 * exact-whitespace matching that ignores newline style, and each difference pairs nullable left
 * and right line numbers, text and character spans.
 */
namespace PrismLoupe.Core.Compare;

public sealed record TextCompareOptions(
    TextEncodingMode Encoding = TextEncodingMode.Auto,
    bool IgnoreCase = false,
    WhitespaceMode Whitespace = WhitespaceMode.Exact,
    bool IgnoreNewlineStyle = true);

public sealed record TextDifference(
    TextDifferenceKind Kind,
    int? LeftLineNumber,
    int? RightLineNumber,
    string? LeftText,
    string? RightText,
    CharacterDifference? LeftCharacterDifference = null,
    CharacterDifference? RightCharacterDifference = null);

public sealed record CharacterDifference(int Start, int Length)
{
    /// <summary>
    /// Points to a further span, so spans can form a linked chain.
    /// </summary>
    public CharacterDifference? Next { get; init; }
}
