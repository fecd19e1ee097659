/*
 * Immutable record reporting an output file's path, size, frame count and skip flag.
 */
namespace PrismLoupe.Core.Operations;

public sealed record TransformResult(
    string OutputPath,
    long LengthBytes,
    long OutputFrameCount,
    bool Skipped);
