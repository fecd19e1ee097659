/*
 * Immutable records for a dataset generation job: mode, output spec and frame count must be set
 * when the request is created, and the result reports output path, byte length, seed and warnings.
 */
using PrismLoupe.Core.Imaging;

namespace PrismLoupe.Core.Generation;

public sealed record GenerationRequest
{
    public required GenerationMode Mode { get; init; }
    public required ImageSpec OutputSpec { get; init; }
    public required long FrameCount { get; init; }
    public long? MinimumValue { get; init; }
    public long? MaximumValue { get; init; }
    public ulong? Seed { get; init; }
    public ImageFitMode FitMode { get; init; }
    public bool AutoStretchRange { get; init; } = true;
    public string? DefaultImagePath { get; init; }
    public string? SceneRootPath { get; init; }
    public SceneCategory SceneCategory { get; init; }
    public FrameVariation? Variation { get; init; }
    public int PixelsPerFrame { get; init; } = 8;
    /// <summary>
    /// True only for RandomScene paired with the Pedestrians category.
    /// </summary>
    public bool IsClip => Mode == GenerationMode.RandomScene && SceneCategory == SceneCategory.Pedestrians;
    /// <summary>
    /// An explicit Variation always wins; otherwise RandomScene falls back to LightNoise and every
    /// other mode to Repeat.
    /// </summary>
    public FrameVariation FrameMode => Variation ?? (Mode == GenerationMode.RandomScene ? FrameVariation.LightNoise : FrameVariation.Repeat);
}

public sealed record GenerationResult(
    string OutputPath,
    long LengthBytes,
    ulong Seed,
    IReadOnlyList<string> Warnings);
