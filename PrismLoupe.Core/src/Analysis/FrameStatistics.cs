namespace PrismLoupe.Core.Analysis;

/// <summary>Per-frame minimum, maximum and mean over the sampled values.</summary>
public sealed record FrameStatistics(double Minimum, double Maximum, double Mean, long SampleCount);
