/*
 * Immutable record of one plane's sample dimensions, row byte widths, byte offset and size.
 */
namespace PrismLoupe.Core.Imaging;

public sealed record PlaneLayout(
    PlaneComponent Component,
    int WidthSamples,
    int HeightSamples,
    int BytesPerSample,
    int ActiveRowBytes,
    int RowStrideBytes,
    long OffsetBytes,
    long SizeBytes);
