/*
 * Runs the processing services end to end through the container that ServiceTest builds. Each test
 * writes a few raw bytes into the temporary folder and wraps them as a FileSource. It then runs a
 * preview, histogram, transform, repeat or image-math call and compares the output bytes with
 * values worked out by hand. TransformAsync is the shared path for frame transforms: it always
 * covers every complete frame and writes to the same out.raw, overwriting the previous result.
 */
using System.Buffers.Binary;
using PrismLoupe.Core.Analysis;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Processing.Analysis;

namespace PrismLoupe.Tests;

public sealed class ProcessingTests : ServiceTest
{
    /// <summary>
    /// Builds a request from frame 0 up to the source's complete frame count and lets the optional
    /// tune delegate adjust it with a with-expression. It then reads the whole output file into
    /// memory, so the next call can overwrite out.raw without affecting an earlier result.
    /// </summary>
    private async Task<byte[]> TransformAsync(FileSource source, ImageSpec destination, FrameTransformKind kind, Func<FrameTransformRequest, FrameTransformRequest>? tune = null)
    {
        var request = new FrameTransformRequest { Source = source, FrameRange = new FrameRange(0, source.CompleteFrameCount), DestinationSpec = destination, Kind = kind };
        // When no tune delegate is given, the null-coalescing falls back to the unmodified
        // request.
        var result = await Get<IFileTransformService>().TransformAsync(tune?.Invoke(request) ?? request, Path.Combine(Folder, "out.raw"), OverwritePolicy.Overwrite, null, CancellationToken.None);
        return File.ReadAllBytes(result.OutputPath);
    }

    [Fact]
    public async Task PreviewRendersColourAndHistogramScansSampledFrames()
    {
        // The Rgb24 bytes 255,0,0 and 0,0,255 are one red and one blue pixel; Bgra32 reverses
        // channel order and adds opaque alpha, giving 0,0,255,255 and 255,0,0,255.
        var preview = Get<IPreviewRenderer>().Render([255, 0, 0, 0, 0, 255], Spec(PixelFormatId.Rgb24, 2, 1));
        Assert.Equal([0, 0, 255, 255, 255, 0, 0, 255], preview.Bgra32);
        // Luma of pure red is 54.2 and of pure blue 18.4.
        Assert.Equal(1, preview.Histograms["Luma"][54]);
        Assert.Equal(1, preview.Histograms["Luma"][18]);
        // Yvu444P stores V before U, so swapping the chroma bytes must give the Yuv444P picture.
        Assert.Equal(Get<IPreviewRenderer>().Render([81, 90, 240], Spec(PixelFormatId.Yuv444P, 1, 1)).Bgra32,
            Get<IPreviewRenderer>().Render([81, 240, 90], Spec(PixelFormatId.Yvu444P, 1, 1)).Bgra32);
        // A BGGR mosaic starts with blue, so red at the first pixel comes from its diagonal neighbour.
        Assert.Equal([10, 20, 30, 255], Get<IPreviewRenderer>().Render([10, 20, 20, 30], Spec(PixelFormatId.GrayU8, 2, 2) with { Bayer = BayerPattern.BGGR }).Bgra32[..4]);

        // Six bytes read as a 2x1 GrayU8 spec make three frames of two pixels: (0,0), (7,7) and
        // (9,9).
        var source = Source(Write("gray.raw", [0, 0, 7, 7, 9, 9]), Spec(PixelFormatId.GrayU8, 2, 1));
        // Asking for 2 of the 3 frames makes the scan sampled. The bins show that frames (0,0) and
        // (9,9) were counted and (7,7) was skipped.
        var scan = await Get<IHistogramService>().ScanGrayAsync(source, 2, null, CancellationToken.None);
        Assert.Equal((2L, 3L, true), (scan.FramesScanned, scan.TotalFrames, scan.IsSampled));
        Assert.Equal((2L, 0L, 2L), (scan.Bins[0], scan.Bins[7], scan.Bins[9]));
    }

    [Fact]
    public async Task ResizeConvertShiftAndEndianSwapRewriteSamples()
    {
        // Four bytes form one 2x2 frame with rows 10,20 and 30,40.
        var gray = Source(Write("gray.raw", [10, 20, 30, 40]), Spec(PixelFormatId.GrayU8, 2, 2));
        // A nearest-neighbour upscale to 4x4 turns each source pixel into a 2x2 block, as the
        // expected bytes show.
        var resized = await TransformAsync(gray, Spec(PixelFormatId.GrayU8, 4, 4), FrameTransformKind.Resize, r => r with { ResizeFilter = ResizeFilter.Nearest });
        Assert.Equal([10, 10, 20, 20, 10, 10, 20, 20, 30, 30, 40, 40, 30, 30, 40, 40], resized);

        // ScaleFullRange maps 8-bit 20 to 20*257 = 5140, because 255*257 = 65535 is the 16-bit
        // maximum; AsSpan(2) reads the second pixel as a little-endian word.
        var widened = await TransformAsync(gray, Spec(PixelFormatId.GrayU16, 2, 2, 16), FrameTransformKind.NumericConvert, r => r with { NumericMode = NumericConversionMode.ScaleFullRange });
        Assert.Equal(20 * 257, BinaryPrimitives.ReadUInt16LittleEndian(widened.AsSpan(2)));

        // 40 << 3 is 320, which saturates at 255.
        Assert.Equal([80, 160, 240, 255], await TransformAsync(gray, gray.ImageSpec, FrameTransformKind.Shift, r => r with { ShiftCount = 3 }));

        var words = Source(Write("words.raw", [1, 2, 3, 4]), Spec(PixelFormatId.GrayU16, 2, 1, 16));
        // The destination differs only in BigEndian byte order, so the two bytes of each 16-bit
        // sample swap: 1,2 and 3,4 become 2,1 and 4,3.
        Assert.Equal([2, 1, 4, 3], await TransformAsync(words, words.ImageSpec with { ByteOrder = ByteOrder.BigEndian }, FrameTransformKind.EndianSwap));

        // A 16-bit mosaic blends whole samples within a colour phase, so 255 and 257 give 256.
        var mosaic = Source(Write("bayer.raw", [255, 0, 9, 0, 1, 1, 9, 0, 9, 0, 9, 0, 9, 0, 9, 0]), Spec(PixelFormatId.GrayU16, 4, 2, 16) with { Bayer = BayerPattern.RGGB });
        // Only the width grows, from 4 to 6. AsSpan(4) reads the third output sample of the first
        // row, which sits between the R-phase samples at source columns 0 and 2.
        var blended = await TransformAsync(mosaic, mosaic.ImageSpec with { Width = 6 }, FrameTransformKind.Resize);
        // The little-endian pairs 255,0 and 1,1 are 255 and 257, and their whole-sample average is
        // 256.
        Assert.Equal(256, BinaryPrimitives.ReadUInt16LittleEndian(blended.AsSpan(4)));
    }

    [Fact]
    public async Task ColourConversionsBuildYuvAndPlanesSplitByChannel()
    {
        // Twelve 255 bytes make a 2x2 Rgb24 frame of white.
        var white = Source(Write("white.rgb", Enumerable.Repeat((byte)255, 12).ToArray()), Spec(PixelFormatId.Rgb24, 2, 2));
        // Limited range puts white at luma 235 with neutral chroma.
        Assert.Equal([235, 235, 235, 235, 128, 128], await TransformAsync(white, Spec(PixelFormatId.Nv12, 2, 2), FrameTransformKind.RgbToYuv));


        var gray = Source(Write("gray.raw", [1, 2, 3, 4]), Spec(PixelFormatId.GrayU8, 2, 2));
        // NV12 holds a 2x2 frame as four luma bytes and then one interleaved U,V pair. UvFill
        // copies the gray bytes into luma and writes the given U and V as that pair.
        var nv12 = await TransformAsync(gray, Spec(PixelFormatId.Nv12, 2, 2), FrameTransformKind.UvFill, r => r with { UValue = 90, VValue = 200 });
        Assert.Equal([1, 2, 3, 4, 90, 200], nv12);
        // A padded Rgb24 destination keeps its own row stride.
        var padded = Spec(PixelFormatId.Rgb24, 2, 2) with { RowStrideBytes = 8 };
        // Two rows with an 8-byte stride give 16 bytes, rather than the 12 bytes a packed 2x2
        // Rgb24 frame would take.
        Assert.Equal(16, (await TransformAsync(gray, padded, FrameTransformKind.GrayToRgb)).Length);
        // The same stride applies when the source is YUV: the NV12 bytes from above are read back
        // as the input.
        Assert.Equal(16, (await TransformAsync(Source(Write("uv.nv12", nv12), Spec(PixelFormatId.Nv12, 2, 2)), padded, FrameTransformKind.YuvToRgb)).Length);

        // The layout is Bgr24, with blue stored first, yet the listed planes are named R, G, B.
        var planes = SamplePlane.List(Get<IFrameLayoutCalculator>().Calculate(Spec(PixelFormatId.Bgr24, 2, 1)));
        Assert.Equal(["R", "G", "B"], planes.Select(p => p.Name));
        // planes[0] is R, the third byte of each pixel: 3 from 1,2,3 and 6 from 4,5,6.
        Assert.Equal([3, 6], planes[0].Extract([1, 2, 3, 4, 5, 6], CancellationToken.None));
    }

    [Fact]
    public async Task RepeatWritesFramesByModeAndRejectsNonPositiveCounts()
    {
        // Three one-byte frames hold 1, 2 and 3; FrameRange(1, 3) selects the frames holding 2 and
        // 3.
        var source = Source(Write("frames.raw", [1, 2, 3]), Spec(PixelFormatId.GrayU8, 1, 1));
        var service = Get<IFileTransformService>();
        async Task<byte[]> RepeatAsync(FrameRepeatMode mode, int count)
        {
            var result = await service.RepeatAsync(new FrameRepeatRequest(source, new FrameRange(1, 3), count, mode), Path.Combine(Folder, "repeat.raw"), OverwritePolicy.Overwrite, null, CancellationToken.None);
            return File.ReadAllBytes(result.OutputPath);
        }
        // EachFrame repeats every frame in place (2,2,3,3); Sequence repeats the whole range
        // (2,3,2,3); FirstFrameOnly writes only the first selected frame, count times.
        Assert.Equal([2, 2, 3, 3], await RepeatAsync(FrameRepeatMode.EachFrame, 2));
        Assert.Equal([2, 3, 2, 3], await RepeatAsync(FrameRepeatMode.Sequence, 2));
        Assert.Equal([2, 2, 2], await RepeatAsync(FrameRepeatMode.FirstFrameOnly, 3));
        // A repeat count of zero is rejected with ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => RepeatAsync(FrameRepeatMode.Sequence, 0));
    }

    [Fact]
    public async Task ImageMathAveragesAndAddsOrSubtractsFrames()
    {
        var spec = Spec(PixelFormatId.GrayU8, 2, 1);
        var first = Source(Write("a.raw", [10, 200]), spec);
        var second = Source(Write("b.raw", [21, 100]), spec);
        var math = Get<IImageMathFileService>();
        var output = Path.Combine(Folder, "math.raw");
        // With weights 1,1 and rounding to nearest, (10+21)/2 = 15.5 becomes 16 and (200+100)/2 =
        // 150.
        await math.MeanAsync([first, second], new FrameRange(0, 1), [1, 1], IntegerRoundingMode.ToNearest, output, OverwritePolicy.Overwrite, null, CancellationToken.None);
        Assert.Equal([16, 150], File.ReadAllBytes(output));
        // The saturating add gives 10+21 = 31, and 200+100 = 300 clamps to 255.
        await math.ArithmeticAsync(first, second, new FrameRange(0, 1), ImageArithmeticKind.Add, OverflowPolicy.Saturate, output, OverwritePolicy.Overwrite, null, CancellationToken.None);
        Assert.Equal([31, 255], File.ReadAllBytes(output));
        // The saturating subtract takes first minus second: 10-21 = -11 clamps to 0, and 200-100 =
        // 100.
        await math.ArithmeticAsync(first, second, new FrameRange(0, 1), ImageArithmeticKind.Subtract, OverflowPolicy.Saturate, output, OverwritePolicy.Overwrite, null, CancellationToken.None);
        Assert.Equal([0, 100], File.ReadAllBytes(output));

        // This 1x2 source has the same byte count as the 2x1 sources but a different shape, and
        // MeanAsync must throw ArgumentException for the pair.
        var other = Source(Write("c.raw", [1, 2]), Spec(PixelFormatId.GrayU8, 1, 2));
        await Assert.ThrowsAsync<ArgumentException>(() => math.MeanAsync([first, other], new FrameRange(0, 1), [1, 1], IntegerRoundingMode.ToNearest, output, OverwritePolicy.Overwrite, null, CancellationToken.None));
    }
}
