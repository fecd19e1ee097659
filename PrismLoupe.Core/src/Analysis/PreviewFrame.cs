/*
 * Bundles a rendered preview: its dimensions, a BGRA32 pixel buffer, frame statistics and
 * histograms keyed by name.
 */
namespace PrismLoupe.Core.Analysis;

public sealed record PreviewFrame(
    int Width,
    int Height,
    byte[] Bgra32,
    FrameStatistics Statistics,
    IReadOnlyDictionary<string, long[]> Histograms);
