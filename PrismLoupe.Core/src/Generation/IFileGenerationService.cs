/*
 * Declares the test-file generation contract: an estimate of output size, a preview of one frame
 * (frame 0 unless another index is given), and a full generation run written to an output path
 * under an OverwritePolicy. The enums choose what the generator draws and how successive frames
 * vary from one another.
 */
using PrismLoupe.Core.Analysis;
using PrismLoupe.Core.Operations;

namespace PrismLoupe.Core.Generation;

public enum GenerationMode
{
    UniformRandom,
    DefaultImage,
    RandomScene
}

public enum FrameVariation
{
    Repeat,
    LightNoise,
    ScrollRight
}

public interface IFileGenerationService
{
    long EstimateOutputBytes(GenerationRequest request);

    Task<PreviewFrame> PreviewAsync(
        GenerationRequest request,
        CancellationToken token,
        long frameIndex = 0);

    Task<GenerationResult> GenerateAsync(
        GenerationRequest request,
        string outputPath,
        OverwritePolicy overwritePolicy,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken);
}
