/*
 * Generates files through the generation service into the test folder: uniform random values
 * checked for size, range and repeatability by seed, and scene clips decoded through ffmpeg from
 * the scene assets, checked for frame sizes, preview size and the error for a missing scene.
 */
using PrismLoupe.Core.Generation;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Tests;

public sealed class GenerationTests : ServiceTest
{
    /// <summary>The placeholder scenes shipped beside the app.</summary>
    private static readonly string SceneRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "PrismLoupe.App", "assets", "scenes"));

    /// <summary>
    /// Every run overwrites, so tests can reuse output names.
    /// </summary>
    private Task<GenerationResult> GenerateAsync(GenerationRequest request, string name) =>
        Get<IFileGenerationService>().GenerateAsync(request, Path.Combine(Folder, name), OverwritePolicy.Overwrite, null, CancellationToken.None);

    [Fact]
    public async Task UniformRandomIsRepeatableBySeedAndStaysInRange()
    {
        var request = new GenerationRequest { Mode = GenerationMode.UniformRandom, OutputSpec = Spec(PixelFormatId.GrayU8, 16, 8), FrameCount = 3, Seed = 42, MinimumValue = 10, MaximumValue = 20 };
        // GrayU8 at 16×8 is 128 bytes per frame, times 3 frames is 384.
        Assert.Equal(384, Get<IFileGenerationService>().EstimateOutputBytes(request));
        var first = File.ReadAllBytes((await GenerateAsync(request, "a.raw")).OutputPath);
        var second = await GenerateAsync(request, "b.raw");
        // The seed used is reported back, and the same seed gives byte-identical output.
        Assert.Equal(42UL, second.Seed);
        Assert.Equal(first, File.ReadAllBytes(second.OutputPath));
        Assert.Equal(384, first.Length);
        // Minimum and maximum are both included.
        Assert.All(first, value => Assert.InRange(value, 10, 20));
        // Zero frames is rejected.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => GenerateAsync(request with { FrameCount = 0 }, "c.raw"));
    }

    [Fact]
    public async Task ScenesAndClipsAreDecodedThroughFfmpeg()
    {
        var crowd = new GenerationRequest { Mode = GenerationMode.RandomScene, SceneCategory = SceneCategory.Crowd, SceneRootPath = SceneRoot, OutputSpec = Spec(PixelFormatId.Nv12, 64, 36), FrameCount = 2, Seed = 1 };
        // NV12 at 64×36 takes 1.5 bytes per pixel, 3456 per frame, 6912 for two.
        Assert.Equal(2 * 64 * 36 * 3 / 2, (await GenerateAsync(crowd, "crowd.yuv")).LengthBytes);
        var walk = crowd with { SceneCategory = SceneCategory.Pedestrians, OutputSpec = Spec(PixelFormatId.Rgb24, 32, 18), FrameCount = 3 };
        // RGB24 is 3 bytes per pixel: 32 × 18 × 3 × 3 frames = 5184 bytes.
        Assert.Equal(3 * 32 * 18 * 3, new FileInfo((await GenerateAsync(walk, "walk.rgb")).OutputPath).Length);
        var preview = await Get<IFileGenerationService>().PreviewAsync(walk, CancellationToken.None, 2);
        // The preview keeps the requested output size.
        Assert.Equal((32, 18), (preview.Width, preview.Height));

        // Crowd has no drawn fallback, so a missing scene is an error.
        await Assert.ThrowsAsync<SceneResourceMissingException>(() => GenerateAsync(crowd with { SceneRootPath = Folder }, "none.yuv"));
    }
}
