/*
 * Immutable record pairing one bit's A and B text with difference and selection flags.
 */
namespace PrismLoupe.App.ViewModels;

public sealed record BitCell(
    int Index,
    string Label,
    string A,
    string B,
    bool Different,
    bool Selected,
    string Hint);
