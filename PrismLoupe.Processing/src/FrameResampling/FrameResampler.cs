/*
 * Resizes one frame to the destination size by walking each plane of the source layout alongside
 * the plane at the same index in the destination layout. For each plane, BuildSamples precomputes,
 * per output column and per output row, the byte offsets of two neighbouring source samples and a
 * blend weight. The inner loop adds these together to get four corner offsets. It copies the
 * sample when all four corners coincide, blends decoded numbers for gray planes, mosaic ones
 * included, and otherwise blends each byte separately. Cancellation is checked once per output row.
 */
using PrismLoupe.Core.Imaging;
using PrismLoupe.Core.Operations;
using PrismLoupe.Processing.Numeric;

namespace PrismLoupe.Processing.FrameResampling;

internal static class FrameResampler
{
    public static byte[] ResampleFrame(
        ReadOnlySpan<byte> frame,
        FrameTransformRequest request,
        IFrameLayoutCalculator layoutCalculator,
        CancellationToken cancellationToken)
    {
        var source = request.Source.ImageSpec;
        var destination = request.DestinationSpec;
        // Only width, height and row stride may differ between the two specs; if any other field
        // differs, the request is rejected.
        if (source with
        {
            Width = destination.Width,
            Height = destination.Height,
            RowStrideBytes = destination.RowStrideBytes
        } != destination)
        {
            throw new ArgumentException("缩放前后必须使用相同的像素格式和位深。");
        }
        var sourceLayout = request.Source.FrameLayout;
        var destinationLayout = layoutCalculator.Calculate(destination);
        var bytes = new byte[checked((int)destinationLayout.FrameSizeBytes)];
        // For mosaic data each axis steps by two, so every output position reads only source
        // samples of its own colour phase.
        var stride = source.Bayer == BayerPattern.None ? 1 : 2;
        for (var index = 0; index < sourceLayout.Planes.Count; index++)
        {
            var sourcePlane = sourceLayout.Planes[index];
            var destinationPlane = destinationLayout.Planes[index];
            var sampleBytes = sourcePlane.BytesPerSample;
            var linear = sourcePlane.Component == PlaneComponent.Gray;
            // Horizontal offsets are scaled by bytes per sample and vertical offsets by the row
            // stride, so their sum is a byte offset within the plane.
            var horizontal = BuildSamples(sourcePlane.WidthSamples, destinationPlane.WidthSamples,
                sampleBytes, stride, request.ResizeFilter);
            var vertical = BuildSamples(sourcePlane.HeightSamples, destinationPlane.HeightSamples,
                sourcePlane.RowStrideBytes, stride, request.ResizeFilter);
            for (var outputY = 0; outputY < vertical.Length; outputY++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var vertical0 = vertical[outputY];
                var outputRow = checked((int)destinationPlane.OffsetBytes +
                    outputY * destinationPlane.RowStrideBytes);
                for (var outputX = 0; outputX < horizontal.Length; outputX++)
                {
                    var horizontal0 = horizontal[outputX];
                    var source00 = checked((int)sourcePlane.OffsetBytes +
                        vertical0.First + horizontal0.First);
                    // The four corners are the first and second neighbour along each axis: 01
                    // moves only horizontally, 10 only vertically, 11 both.
                    var source01 = source00 + horizontal0.Second - horizontal0.First;
                    var source10 = source00 + vertical0.Second - vertical0.First;
                    var source11 = source10 + horizontal0.Second - horizontal0.First;
                    var output = outputRow + outputX * sampleBytes;
                    // Corners coincide only when both axes have a whole-number position; with
                    // Nearest this is always the case, so that filter only ever copies.
                    if (source00 == source11)
                    {
                        frame.Slice(source00, sampleBytes).CopyTo(bytes.AsSpan(output));
                        continue;
                    }
                    if (linear)
                    {
                        NumericPixelCodec.Encode(
                            Interpolate(
                                NumericPixelCodec.Decode(frame[source00..], source),
                                NumericPixelCodec.Decode(frame[source01..], source),
                                NumericPixelCodec.Decode(frame[source10..], source),
                                NumericPixelCodec.Decode(frame[source11..], source),
                                horizontal0.Weight, vertical0.Weight),
                            bytes.AsSpan(output), source, OverflowPolicy.Saturate);
                        continue;
                    }
                    // Each byte is blended on its own, with no decoding of multi-byte values.
                    for (var offset = 0; offset < sampleBytes; offset++)
                    {
                        bytes[output + offset] = (byte)Interpolate(
                            frame[source00 + offset], frame[source01 + offset],
                            frame[source10 + offset], frame[source11 + offset],
                            horizontal0.Weight, vertical0.Weight);
                    }
                }
            }
        }
        return bytes;
    }
    /// <summary>
    /// Blends the top pair and the bottom pair horizontally, then mixes them vertically; for 10,
    /// 20, 30, 40 with weights 0.5 and 0.25 this gives 15 and 35, then 20.
    /// </summary>
    private static long Interpolate(
        double first,
        double second,
        double third,
        double fourth,
        double horizontalWeight,
        double verticalWeight) =>
        (long)Math.Round(
            (first + (second - first) * horizontalWeight) * (1 - verticalWeight) +
            (third + (fourth - third) * horizontalWeight) * verticalWeight,
            MidpointRounding.AwayFromZero);
    /// <summary>
    /// First and Second are byte offsets of two neighbours along one axis; Weight is the share
    /// taken from Second.
    /// </summary>
    private readonly record struct Sample(int First, int Second, double Weight);
    private static Sample[] BuildSamples(
        int source,
        int destination,
        int stride,
        int stepSamples,
        ResizeFilter filter)
    {
        var samples = new Sample[destination];
        for (var output = 0; output < destination; output++)
        {
            // Samples are mapped within their phase: the phase's source count and output count set
            // the scale, and the mapping aligns sample centres.
            var phase = output % stepSamples;
            var phaseCount = (source - phase - 1) / stepSamples + 1;
            var outputCount = (destination - phase - 1) / stepSamples + 1;
            // For example, with source 6, destination 4, step 2 and output 3: phase 1 has 3 source
            // and 2 output samples, so input is 1.5·3/2−0.5 = 1.75, giving indices 1 and 2 with
            // weight 0.75.
            var input = Math.Clamp((output / stepSamples + 0.5) * phaseCount / outputCount - 0.5,
                0, phaseCount - 1);
            // Nearest rounds the position to a whole index, making the weight zero.
            if (filter == ResizeFilter.Nearest) input = Math.Floor(input + 0.5);
            var first = (int)input;
            var second = (int)Math.Ceiling(input);
            samples[output] = new(
                (first * stepSamples + phase) * stride,
                (second * stepSamples + phase) * stride,
                input - first);
        }
        return samples;
    }
}
