namespace PrismLoupe.Core.Compare;

/// <summary>One hex-dump row: byte offset, hex text, ASCII rendering and the number of bytes shown.</summary>
public sealed record HexRow(long Offset, string Hex, string Ascii, int ByteCount);
