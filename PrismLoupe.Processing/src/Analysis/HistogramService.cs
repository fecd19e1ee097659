/*
 * Builds one cumulative 256-bin histogram from every Nth complete frame of a file. ScanGrayAsync
 * reads each sampled frame through the frame reader, lets Scan add that frame's counts into a
 * shared bins array, disposes the frame, and reports progress. Packed RGB formats take the Luma
 * histogram from the preview renderer. Other formats are binned from plane 0 directly, either as
 * raw bytes or as decoded samples reduced to 8 bits.
 */
using PrismLoupe.Core.Analysis;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.IO;
using PrismLoupe.Core.Operations;
using PrismLoupe.Processing.Numeric;
namespace PrismLoupe.Processing.Analysis;
/// <summary>Integer-only 256-bin histogram scanner.</summary>
public sealed class HistogramService : IHistogramService
{
    private readonly IFrameReader _reader;
    private readonly IPreviewRenderer _renderer;
    /// <summary>Creates a histogram service.</summary>
    public HistogramService(IFrameReader reader, IPreviewRenderer renderer) { _reader = reader; _renderer = renderer; }
    /// <summary>Scans every Nth complete frame.</summary>
    public async Task<HistogramScanResult> ScanGrayAsync(FileSource source, long sampleEvery, IProgress<OperationProgress>? progress, CancellationToken token)
    {
        if (sampleEvery <= 0) throw new ArgumentOutOfRangeException(nameof(sampleEvery));
        var bins = new long[256]; long samples = 0;
        // Frames 0, N, 2N and so on below the complete count are read. For example, 10 frames with
        // N = 4 reads frames 0, 4 and 8 and reports progress 4, 8 and 10 of 10, with Math.Min
        // capping the last report at the total.
        for (long frameIndex = 0; frameIndex < source.CompleteFrameCount; frameIndex += sampleEvery)
        {
            token.ThrowIfCancellationRequested();
            using var frame = await _reader.ReadFrameAsync(source, frameIndex, null, token).ConfigureAwait(false);
            Scan(frame.Memory.Span, source, bins, token); samples++; progress?.Report(new OperationProgress("扫描直方图", Math.Min(frameIndex + sampleEvery, source.CompleteFrameCount), source.CompleteFrameCount));
        }
        // The final flag marks the result as covering only a subset of frames whenever N exceeds
        // 1.
        return new HistogramScanResult(bins, samples, source.CompleteFrameCount, sampleEvery > 1);
    }
    private void Scan(ReadOnlySpan<byte> data, FileSource source, long[] bins, CancellationToken token)
    {
        var spec = source.ImageSpec;
        if (spec.PixelFormat is >= PixelFormatId.Rgb24 and <= PixelFormatId.Abgr32)
        {
            var luma = _renderer.Render(data, spec, ColorMatrix.Bt709, ColorRange.Full).Histograms["Luma"];
            for (int i = 0; i < 256; i++) bins[i] += luma[i]; return;
        }
        // min is the format's lower bound from NumericPixelCodec.Range, subtracted first so that
        // the smallest value lands in bin 0. The sample is then shifted down by EffectiveBitDepth
        // - 8; for example, a 12-bit sample of 4095 with min 0 becomes 4095 >> 4 = 255.
        var plane = source.FrameLayout.Planes[0]; long min = spec.PixelFormat <= PixelFormatId.GrayS32 ? NumericPixelCodec.Range(spec).Minimum : 0; int shift = spec.EffectiveBitDepth - 8;
        // Rows start at y * RowStrideBytes and span only ActiveRowBytes, so row padding is never
        // counted. GrayU8 and formats after Abgr32 in the enum count one byte per bin; the
        // remaining formats step BytesPerSample through the row and decode each sample.
        for (int y = 0; y < spec.Height; y++) { token.ThrowIfCancellationRequested(); var row = data.Slice(y * plane.RowStrideBytes, plane.ActiveRowBytes); if (spec.PixelFormat == PixelFormatId.GrayU8 || spec.PixelFormat >= PixelFormatId.Rgb24) foreach (var value in row) bins[value]++; else for (int x = 0; x < row.Length; x += plane.BytesPerSample) bins[(NumericPixelCodec.Decode(row[x..], spec) - min) >> shift]++; }
    }
}
