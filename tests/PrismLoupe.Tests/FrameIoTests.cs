/*
 * Exercises frame layout, frame reading, MD5 checksums and export on one 30-byte NV12 file whose
 * byte values equal their positions, so any expected content is a slice of that file.
 */
using System.Security.Cryptography;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.IO;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Tests;

public sealed class FrameIoTests : ServiceTest
{
    /// <summary>Two whole 4×2 NV12 frames of 12 bytes, then a 6-byte tail.</summary>
    private FileSource Nv12File() =>
        Source(Write("clip.yuv", Enumerable.Range(0, 30).Select(i => (byte)i).ToArray()), Spec(PixelFormatId.Nv12, 4, 2));

    [Fact]
    public async Task LayoutCountsWholeFramesAndReaderReturnsTheRequestedFrame()
    {
        var source = Nv12File();
        // NV12 at 4×2 has 8 luma bytes and 4 bytes of interleaved UV for the 2×1 chroma samples:
        // 12 bytes per frame.
        Assert.Equal(12, source.FrameLayout.FrameSizeBytes);
        Assert.Equal([PlaneComponent.Luma, PlaneComponent.ChromaUv], source.FrameLayout.Planes.Select(p => p.Component));
        // 30 bytes hold two frames of 12 with 6 bytes left over.
        Assert.Equal((2L, 6L), (source.CompleteFrameCount, source.TailBytes));
        using var frame = await Get<IFrameReader>().ReadFrameAsync(source, 1, null, CancellationToken.None);
        // Frame 1 is bytes 12 to 23, which hold the values 12 to 23.
        Assert.Equal(Enumerable.Range(12, 12).Select(i => (byte)i), frame.Memory.ToArray());
    }

    [Fact]
    public async Task ReadingRejectsBadSpecsPartialFramesAndMissingFiles()
    {
        var calculator = Get<IFrameLayoutCalculator>();
        // A zero width fails validation before any layout is computed.
        Assert.Throws<ImageSpecValidationException>(() => calculator.Calculate(Spec(PixelFormatId.GrayU8, 0, 2)));
        var reader = Get<IFrameReader>();
        var source = Nv12File();
        // The tail is not a complete frame, so index 2 is out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => reader.ReadFrameAsync(source, 2, null, CancellationToken.None).AsTask());
        // Only the path changes, so the missing file is the sole cause of the failure.
        var missing = source with { Path = Path.Combine(Folder, "missing.yuv") };
        await Assert.ThrowsAsync<FileNotFoundException>(() => reader.ReadFrameAsync(missing, 0, null, CancellationToken.None).AsTask());
    }

    [Fact]
    public async Task ChecksumsCoverOneFrameARangeAndTheWholeFile()
    {
        var source = Nv12File();
        var bytes = File.ReadAllBytes(source.Path);
        var checksums = Get<IChecksumService>();
        string Md5(int start, int length) => Convert.ToHexStringLower(MD5.HashData(bytes.AsSpan(start, length)));
        // Each checksum is compared with MD5 of the matching slice: frame 1 is bytes 12 to 23,
        // frames 0 and 1 are the first 24, the whole file all 30.
        Assert.Equal(Md5(12, 12), await checksums.ComputeFrameMd5Async(source, 1, null, CancellationToken.None));
        Assert.Equal(Md5(0, 24), await checksums.ComputeFrameRangeMd5Async(source, new FrameRange(0, 2), null, CancellationToken.None));
        Assert.Equal(Md5(0, 30), await checksums.ComputeWholeFileMd5Async(source.Path, null, CancellationToken.None));
        // This range reaches past the two complete frames, so it is rejected rather than hashing
        // the tail.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => checksums.ComputeFrameRangeMd5Async(source, new FrameRange(1, 3), null, CancellationToken.None));
    }

    [Fact]
    public async Task ExportWritesCombinedAndSeparateFramesAndHonoursSkip()
    {
        var source = Nv12File();
        var bytes = File.ReadAllBytes(source.Path);
        var exporter = Get<IFrameExporter>();
        var combined = await exporter.ExportCombinedAsync(source, new FrameRange(0, 2), Path.Combine(Folder, "out.yuv"), OverwritePolicy.Overwrite, null, CancellationToken.None);
        // The combined file holds the first 24 bytes and nothing of the tail.
        Assert.Equal(bytes[..24], File.ReadAllBytes(Assert.Single(combined.OutputPaths)));

        // Frames split into one file each, numbered from 1.
        var separate = await exporter.ExportSeparateAsync(source, new FrameRange(0, 2), Path.Combine(Folder, "frames"), "clip", "yuv", OverwritePolicy.Overwrite, null, CancellationToken.None);
        // Names are the prefix, _f and a four-digit number, then the extension.
        Assert.Equal(["clip_f0001.yuv", "clip_f0002.yuv"], separate.OutputPaths.Select(Path.GetFileName));
        // The second file holds frame 1, bytes 12 to 23.
        Assert.Equal(bytes[12..24], File.ReadAllBytes(separate.OutputPaths[1]));

        // The extension is given with a leading dot and still names a file that already exists, so
        // the Skip policy writes nothing and reports it as skipped.
        var again = await exporter.ExportSeparateAsync(source, new FrameRange(1, 2), Path.Combine(Folder, "frames"), "clip", ".yuv", OverwritePolicy.Skip, null, CancellationToken.None);
        Assert.Empty(again.OutputPaths);
        Assert.Single(again.SkippedPaths);
    }
}
