/*
 * Immutable description of a raw image's geometry, pixel format, bit depths and optional stride
 * and frame count.
 */
namespace PrismLoupe.Core.Imaging;

public sealed record ImageSpec
{
    public required int Width { get; init; }

    public required int Height { get; init; }

    public required PixelFormatId PixelFormat { get; init; }

    public required int EffectiveBitDepth { get; init; }

    public required int StorageBitDepth { get; init; }

    public ByteOrder ByteOrder { get; init; }

    public BitAlignment BitAlignment { get; init; }

    public BayerPattern Bayer { get; init; }

    /// <summary>
    /// Null means rows are tightly packed with no padding.
    /// </summary>
    public int? RowStrideBytes { get; init; }

    public long? FrameCount { get; init; }
}
