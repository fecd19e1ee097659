/*
 * Compares one region of two images as histograms and turns a pointer drag into that region.
 * Compare decides whether both sides use native sample bins or 8-bit luminance. Collect then fills
 * one bin array per image. A shared trimmed range and a shared peak feed Curve and Mean, so both
 * curves use the same axes. RoiSelection separately turns a drag into a rectangle kept inside the
 * image.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrismLoupe.Core.Imaging;
using PrismLoupe.Processing.Analysis;

namespace PrismLoupe.App.Controls
{
    /// <summary>
    /// Histograms of the same ROI from two images, and the curves to draw.
    /// </summary>
    internal sealed record RoiHistogram(
        PointCollection Left, PointCollection Right, string NameA, string NameB, string Range, double MeanA, double MeanB)
    {
        public static RoiHistogram Compare(BitmapSource left, BitmapSource right, Int32Rect roi, CancellationToken token)
        {
            var leftSource = PixelSource.Get(left);
            var rightSource = PixelSource.Get(right);
            var offset = 0L;
            var bits = 8;
            var gray = leftSource?.Layout.Planes[0].Component == PlaneComponent.Gray;
            // Native bins are used only when both sources exist, both are gray or both are not,
            // and neither shows the RGB view; otherwise both sides fall back to luminance.
            var native = leftSource is not null && rightSource is not null
                         && gray == (rightSource.Layout.Planes[0].Component == PlaneComponent.Gray)
                         && leftSource.Channel != Processing.Color.YuvView.Color
                         && rightSource.Channel != Processing.Color.YuvView.Color;
            // For gray images the bin count follows the bit depth. Depths above 16 or differing
            // value ranges fall back to luminance, and the range minimum becomes the offset added
            // to displayed values.
            if (native && gray == true)
            {
                bits = leftSource!.Spec.EffectiveBitDepth;
                native = bits <= 16
                         && Processing.Numeric.NumericPixelCodec.Range(leftSource.Spec)
                         == Processing.Numeric.NumericPixelCodec.Range(rightSource!.Spec);
                if (native)
                {
                    offset = Processing.Numeric.NumericPixelCodec.Range(leftSource.Spec).Minimum;
                }
            }
            var (nameA, a) = Collect(left, leftSource, native, gray == true, bits, roi, token);
            var (nameB, b) = Collect(right, rightSource, native, gray == true, bits, roi, token);
            // Bins that are empty in both histograms are trimmed from each end, then the range is
            // padded by a sixteenth of its span, at least 4. For example, occupied bins 20–180
            // give a margin of 10 and a range of 10–190.
            int low = 0, high = a.Length - 1;
            while (low < high && a[low] + b[low] == 0) low++;
            while (high > low && a[high] + b[high] == 0) high--;
            var margin = Math.Max(4, (high - low) / 16);
            low = Math.Max(0, low - margin);
            high = Math.Min(a.Length - 1, high + margin);
            // One peak for both curves keeps their heights comparable.
            var peak = Math.Max(a.Max(), b.Max());
            return new RoiHistogram(Curve(a, low, high, peak), Curve(b, low, high, peak),
                nameA, nameB, $"{low + offset} – {high + offset}", Mean(a, low, high, offset), Mean(b, low, high, offset));
        }

        /// <summary>
        /// Reads the region 32 rows at a time as 4-byte pixels with red at offset 2, checking for
        /// cancellation once per block. Red, green and blue are weighted 0.2126, 0.7152 and 0.0722,
        /// and adding 5000 rounds, so white lands in bin 255.
        /// </summary>
        internal static long[] Luminance(BitmapSource image, Int32Rect roi, CancellationToken token)
        {
            var bins = new long[256];
            var stride = roi.Width * 4;
            var buffer = new byte[stride * Math.Min(32, roi.Height)];
            for (var y = 0; y < roi.Height; y += 32)
            {
                token.ThrowIfCancellationRequested();
                var lines = Math.Min(32, roi.Height - y);
                image.CopyPixels(new Int32Rect(roi.X, roi.Y + y, roi.Width, lines), buffer, stride, 0);
                for (var i = 0; i < lines * stride; i += 4)
                {
                    bins[(2126 * buffer[i + 2] + 7152 * buffer[i + 1] + 722 * buffer[i] + 5000) / 10000]++;
                }
            }
            return bins;
        }

        /// <summary>
        /// Draws at most 256 points across x 1 to 159, each taking the largest bin in its group;
        /// for example, 512 bins give two bins per point. Heights are log-scaled against the peak,
        /// so an empty group sits at y 53 and the peak at y 1.
        /// </summary>
        internal static PointCollection Curve(long[] bins, int low, int high, long peak)
        {
            var count = high - low + 1;
            var columns = Math.Min(256, count);
            var scale = Math.Log(1 + Math.Max(1, peak));
            var points = new PointCollection(columns);
            for (var i = 0; i < columns; i++)
            {
                long value = 0;
                for (var j = low + i * count / columns; j < low + ((i + 1) * count / columns); j++)
                {
                    value = Math.Max(value, bins[j]);
                }
                points.Add(new Point(1 + (158.0 * i / (columns - 1)), 53 - (52 * (Math.Log(1 + value) / scale))));
            }
            points.Freeze();
            return points;
        }

        private static (string Name, long[] Bins) Collect(BitmapSource bitmap, PixelSource? source, bool native, bool gray, int bits, Int32Rect roi, CancellationToken token)
        {
            if (!native || source is null)
            {
                return ("亮度", Luminance(bitmap, roi, token));
            }
            // Gray sources read the Gray plane; otherwise the channel picks U, V or, by default,
            // Y.
            var name = gray ? "Gray" : source.Channel switch
            {
                Processing.Color.YuvView.U => "U",
                Processing.Color.YuvView.V => "V",
                _ => "Y",
            };
            // First throws if the layout has no plane of that name; bins hold one slot per code,
            // e.g. 1024 for 10 bits.
            var plane = SamplePlane.List(source.Layout).First(p => p.Name == name);
            var bins = new long[1 << bits];
            plane.Accumulate(source.Data, source.Spec, roi.X, roi.Y, roi.X + roi.Width, roi.Y + roi.Height, bins, token);
            return (name, bins);
        }

        /// <summary>
        /// Sums bin index times count over the trimmed range, divides by the total count, then
        /// shifts by the offset back into source values.
        /// </summary>
        private static double Mean(long[] bins, int low, int high, long offset)
        {
            double sum = 0;
            for (var i = low; i <= high; i++)
            {
                sum += (double)i * bins[i];
            }
            return offset + (sum / bins.Sum());
        }
    }

    /// <summary>An ROI drag on the loupe: start, and the original when editing an exact selection.</summary>
    internal readonly record struct RoiSelection(Point Start, Int32Rect Original)
    {
        /// <summary>
        /// With an existing selection the drag moves it: its size is capped at the image, and its
        /// corner shifts by the rounded pointer delta, clamped to stay inside.
        /// </summary>
        public Int32Rect At(Point end, int width, int height)
        {
            if (!Original.IsEmpty)
            {
                var w = Math.Min(width, Original.Width);
                var h = Math.Min(height, Original.Height);
                return new(Math.Clamp(Original.X + (int)Math.Round(end.X - Start.X), 0, width - w),
                           Math.Clamp(Original.Y + (int)Math.Round(end.Y - Start.Y), 0, height - h), w, h);
            }
            // Otherwise the rectangle covers every pixel touched between both points, e.g.
            // (2.7,3.1) to (5.2,1.9) gives x 2–5 and y 1–3, a 4×3 region; the result is Empty when
            // nothing lies inside the image.
            int left = Math.Max(0, (int)Math.Floor(Math.Min(Start.X, end.X))),
                top = Math.Max(0, (int)Math.Floor(Math.Min(Start.Y, end.Y))),
                right = Math.Min(width, (int)Math.Floor(Math.Max(Start.X, end.X)) + 1),
                bottom = Math.Min(height, (int)Math.Floor(Math.Max(Start.Y, end.Y)) + 1);
            return right > left && bottom > top ? new(left, top, right - left, bottom - top) : Int32Rect.Empty;
        }
    }
}
