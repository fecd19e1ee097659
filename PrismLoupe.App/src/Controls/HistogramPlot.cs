/*
 * HistogramSeries turns a bin array into totals and summary statistics and writes one or more
 * series as CSV. HistogramPlot draws such series inside a margin-framed plot area. SetData stores
 * the series with the offset and step that map a bin index to a value, then either refits the view
 * to the occupied bins or keeps the user's zoom. The visible window (_first, _length) is shared by
 * rendering, the hover readout and the range text. Wheel zoom, double-click fit and FullRange
 * change the window and call UpdateRange, which raises RangeChanged and repaints. When there are
 * more bins than pixels, each screen column shows the peak of the bins it covers, and hovering
 * picks that same peak bin.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PrismLoupe.App.Controls;

internal sealed class HistogramSeries
{
    /// <summary>
    /// Throws InvalidDataException when every bin is zero. Low and High are the first and last
    /// nonzero bin indexes. Mean and Deviation are computed over bin indexes rather than offset
    /// values, using population variance (divided by Count). For bins {0, 2, 0, 2}: Count is 4, Low
    /// 1, High 3, Mean (1·2 + 3·2)/4 = 2, variance (2 + 2)/4 = 1, Deviation 1.
    /// </summary>
    public HistogramSeries(string name, long[] bins)
    {
        Name = name;
        Bins = bins;
        Count = bins.Sum();
        if (Count == 0)
        {
            throw new InvalidDataException("选区内没有样本");
        }

        Low = Array.FindIndex(bins, n => n > 0);
        High = Array.FindLastIndex(bins, n => n > 0);
        double mean = 0;
        for (int value = Low; value <= High; value++)
        {
            mean += (double)value * bins[value];
        }

        Mean = mean / Count;
        double variance = 0;
        for (int value = Low; value <= High; value++)
        {
            variance += (value - Mean) * (value - Mean) * bins[value];
        }

        Deviation = Math.Sqrt(variance / Count);
    }

    public string Name { get; }

    public long[] Bins { get; }

    public long Count { get; }

    public int Low { get; }

    public int High { get; }

    public double Mean { get; }

    public double Deviation { get; }

    /// <summary> 每个 bin 一行;<paramref name="step"/> &gt; 1 时一格代表连续一段值。</summary>
    internal static void WriteCsv(TextWriter writer, HistogramSeries[] series, long offset, long step)
    {
        // The header has one count column for a single series and otherwise the literal R,G,B
        // columns. Each row then writes one count per series, with the row count taken from
        // series[0], so at least one series is expected and the others must be no shorter. Row i
        // covers offset + i·step through the next row's start minus one, so offset 0 and step 4
        // give 8,11 for row 2.
        writer.WriteLine(series.Length == 1 ? "min,max,count" : "min,max,R,G,B");
        for (int i = 0; i < series[0].Bins.Length; i++)
        {
            writer.Write($"{offset + i * step},{offset + (i + 1) * step - 1}");
            foreach (HistogramSeries s in series)
            {
                writer.Write($",{s.Bins[i]}");
            }

            writer.WriteLine();
        }
    }
}

/// <summary>
/// 直方图作图: 列 = bin, 高 = 计数(对数可切); 滚轮缩放, 双击回拟合; RGB 叠绘。
/// </summary>
public sealed class HistogramPlot : FrameworkElement
{
    /// <summary>
    /// Margins in pixels around the plot area; the left one leaves room for the count labels.
    /// </summary>
    private const double Left = 56, Top = 14, Right = 18, Bottom = 30;
    /// <summary>
    /// RangeChanged reports the view mode and value range. Readout reports the hovered value and
    /// counts, or an empty string when nothing is hovered.
    /// </summary>
    public event Action<string>? RangeChanged;
    public event Action<string>? Readout;

    private HistogramSeries[] _series = Array.Empty<HistogramSeries>();
    /// <summary>
    /// Bin i stands for values offset + i·step through offset + (i+1)·step − 1.
    /// </summary>
    private long _offset, _step;
    /// <summary>
    /// The visible window is _length bins starting at bin _first.
    /// </summary>
    private int _first, _length;
    private int _hover = -1;
    private bool _log;
    /// <summary>
    /// Stays true while the view follows the data fit. Any zoom or FullRange clears it, so later
    /// SetData calls keep the user's window.
    /// </summary>
    private bool _automatic = true;

    private int BinCount => _series.Length == 0 ? 0 : _series[0].Bins.Length;

    private double PlotWidth => Math.Max(1, ActualWidth - Left - Right);

    private double PlotHeight => Math.Max(1, ActualHeight - Top - Bottom);

    internal void SetData(HistogramSeries[] series, long offset, long step, bool log)
    {
        // A refit is forced when the data shape changes: the series count, offset, step, bin count
        // or first series name. Otherwise a manually zoomed window survives new counts.
        bool refit = series.Length != _series.Length || offset != _offset || step != _step
            || series.Length != 0 && (series[0].Bins.Length != BinCount || series[0].Name != _series[0].Name);
        _series = series;
        _offset = offset;
        _step = step;
        _log = log;
        if (_automatic || refit)
        {
            FitDistribution();
        }
        else
        {
            UpdateRange();
        }
    }

    internal void FitDistribution()
    {
        _automatic = true;
        _first = 0;
        _length = BinCount;
        // Centers the window on the span occupied by all series (the local named high is that
        // span). It adds 5% padding on each side, at least one bin, and shows at least 9 bins.
        // With 256 bins, Low 10 and High 20: span 11, padding 1, length 13, first 10 − (13 − 11)/2
        // = 9, so bins 9 to 21 show.
        if (_series.Length != 0)
        {
            int low = _series.Min(s => s.Low);
            int high = _series.Max(s => s.High) - low + 1;
            int padding = Math.Max(1, (int)Math.Ceiling(high * 0.05));
            _length = Math.Min(BinCount, Math.Max(9, high + 2 * padding));
            _first = Math.Clamp(low - (_length - high) / 2, 0, BinCount - _length);
        }

        UpdateRange();
    }

    internal void FullRange()
    {
        _automatic = false;
        _first = 0;
        _length = BinCount;
        UpdateRange();
    }

    private void UpdateRange()
    {
        _hover = -1;
        Readout?.Invoke("");
        // The mode is automatic while fitted, full when a manual window covers all bins, and
        // manual otherwise. The range is inclusive: offset 0, step 4, _first 2 and _length 3
        // report 8 – 19.
        string mode = _automatic ? "自动" : _length == BinCount ? "完整" : "手动";
        long from = _offset + _first * _step;
        long to = _offset + (_first + _length) * _step - 1;
        RangeChanged?.Invoke(_length == 0 ? "" : $"{mode}   {from} – {to}");
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // Only a double click acts; a single click does nothing.
        if (e.ClickCount == 2)
        {
            FitDistribution();
        }
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (BinCount == 0)
        {
            return;
        }

        // The pointer's fraction across the plot area, clamped to 0..1.
        double pointer = Math.Clamp((e.GetPosition(this).X - 56) / PlotWidth, 0, 1);
        // Scrolling up halves the window and scrolling down doubles it. The result stays between 8
        // bins (or fewer when there are fewer bins) and the full bin count.
        int width = Math.Clamp(e.Delta > 0 ? _length / 2 : _length * 2,
            Math.Min(8, BinCount), BinCount);
        _automatic = false;
        // Shifting _first by the pointer fraction of the width change keeps the bin under the
        // pointer roughly in place: with _first 0 and _length 256, zooming in with the pointer at
        // the middle gives 128 bins starting at 64.
        _first = Math.Clamp(_first + (int)Math.Round(pointer * (_length - width)), 0, BinCount - width);
        _length = width;
        UpdateRange();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_length == 0)
        {
            return;
        }

        double pointer = Math.Clamp((e.GetPosition(this).X - 56) / PlotWidth, 0, 1);
        // Uses the same column split as OnRender. Column k holds bins from ceil(k·L/C) up to, but
        // not including, ceil((k+1)·L/C), which are exactly the bins that floor(bin·C/L) sends to
        // k. With L 10 and C 4, column 1 holds bins 3 and 4.
        int columns = Math.Min(_length, (int)PlotWidth);
        int column = Math.Min(columns - 1, (int)(pointer * columns));
        int from = (int)Math.Ceiling(column * (double)_length / columns);
        int to = (int)Math.Ceiling((column + 1) * (double)_length / columns);
        int bin = _first + from;
        // Within the column, picks the bin with the highest count in the first series, matching
        // the peak the column displays for that series.
        for (int i = from + 1; i < to; i++)
        {
            if (_series[0].Bins[_first + i] > _series[0].Bins[bin])
            {
                bin = _first + i;
            }
        }

        // Readout and repaint happen only when the hovered bin changes.
        if (_hover == bin)
        {
            return;
        }

        _hover = bin;
        long value = _offset + _hover * _step;
        // Shows a single value when step is 1, otherwise the bin's inclusive value range.
        string range = _step == 1 ? $"{value}" : $"{value}–{value + _step - 1}";
        Readout?.Invoke(_series.Length == 1
            ? $"取值 {range}     计数 {_series[0].Bins[bin]:N0}"
            : range + "   " + string.Join("   ", _series.Select(s => $"{s.Name} {s.Bins[bin]:N0}")));
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _hover = -1;
        Readout?.Invoke("");
        InvalidateVisual();
    }

    /// <summary>
    /// Rounds range/target up to 1, 2, 5 or 10 times a power of ten, with a minimum of 1. For 1000
    /// over 6: 166.7, magnitude 100, unit 1.67, so the spacing is 200.
    /// </summary>
    private static long TickSpacing(long range, int target)
    {
        double roughStep = Math.Max(1, (double)range / target);
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(roughStep)));
        double unit = roughStep / magnitude;
        return (long)(magnitude * (unit <= 1 ? 1 : unit <= 2 ? 2 : unit <= 5 ? 5 : 10));
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_length == 0)
        {
            return;
        }

        // These brushes must exist as resources, since FindResource throws when a key is missing.
        Brush text = (Brush)FindResource("TextSecondaryBrush");
        Pen grid = new((Brush)FindResource("BorderBrush"), 1);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        void Label(string value, double x, double y, TextAlignment align)
        {
            dc.DrawText(
                new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Consolas"), 11, text, dpi) { TextAlignment = align },
                new Point(x, y));
        }

        // 一屏最多 PlotWidth 列, 多个 bin 落在同一列就取块内峰值
        int columns = Math.Min(_length, (int)PlotWidth);
        double width = PlotWidth / columns;
        // Each column is PlotWidth/columns wide and keeps the maximum of the bins folded into it.
        // peak starts at 1 so the scale never divides by zero on an all-zero window.
        long peak = 1;
        var visible = new long[_series.Length][];
        for (int series = 0; series < _series.Length; series++)
        {
            long[] sampled = visible[series] = new long[columns];
            for (int bin = 0; bin < _length; bin++)
            {
                int column = bin * columns / _length;
                sampled[column] = Math.Max(sampled[column], _series[series].Bins[_first + bin]);
                peak = Math.Max(peak, sampled[column]);
            }
        }

        long unit = TickSpacing(peak, 6);
        // Linear mode uses as many nice gridlines as it takes to cover the peak. Log mode uses
        // four even levels on log(1+count). For a peak of 1234: unit 500, 3 levels, top of scale
        // 1500.
        int levels = _log ? 4 : (int)Math.Ceiling((double)peak / unit);
        double limit = _log ? Math.Log(1 + peak) : levels * unit;
        double axis = Top + PlotHeight;
        // Zero counts sit on the axis, and any nonzero count gets at least one pixel so single
        // hits stay visible.
        double Y(long count) => count == 0
            ? 0
            : Math.Max(1, PlotHeight * (_log ? Math.Log(1 + count) : count) / limit);

        for (int level = 0; level <= levels; level++)
        {
            double y = Top + PlotHeight * (1 - (double)level / levels);
            dc.DrawLine(grid, new Point(Left, y), new Point(Left + PlotWidth, y));
            double logValue = limit * level / levels;
            // In log mode each level is turned back from log(1+count) into a count for its label.
            // Labels switch to k at 10,000 and to M at a million.
            double count = _log ? Math.Exp(logValue) - 1 : logValue;
            Label(count >= 1e6 ? $"{count / 1e6:0.#}M" : count >= 1e4 ? $"{count / 1e3:0.#}k" : $"{count:0}",
                Left - 7, y - 7, TextAlignment.Right);
        }

        // Aims for one tick per 55 pixels, or per 95 pixels when step is above 1, with at least
        // two ticks.
        int ticks = Math.Max(2, (int)(PlotWidth / (_step > 1 ? 95 : 55)));
        long tickSpacing = TickSpacing(_length - 1, ticks);
        // Ticks are counted in step units: firstValue is offset/step plus _first. The first tick
        // is the first multiple of tickSpacing at or after firstValue. Each tick is labeled
        // tick·step and sits at the center of its bin.
        long firstValue = _offset / _step + _first;
        for (long tick = (long)Math.Ceiling(firstValue / (double)tickSpacing) * tickSpacing;
             tick < firstValue + _length; tick += tickSpacing)
        {
            long value = tick * _step;
            double x = Left + (tick - firstValue + 0.5) * PlotWidth / _length;
            dc.DrawLine(grid, new Point(x, axis), new Point(x, axis + 4));
            Label($"{value}", x, axis + 8,
                _step > 1 && x > Left + PlotWidth - 36 ? TextAlignment.Right : TextAlignment.Center);
        }

        bool rgb = _series.Length == 3;
        var geometries = new StreamGeometry[_series.Length];
        var colors = _series.Select(Color).ToArray();
        for (int series = 0; series < _series.Length; series++)
        {
            StreamGeometry geometry = geometries[series] = new StreamGeometry();
            using StreamGeometryContext path = geometry.Open();
            // Each outline starts on the axis under the first column center and rises unstroked to
            // the first count. It then follows the column tops and returns unstroked to the axis,
            // so it can be filled as an area. It is filled only when there are exactly three
            // series.
            path.BeginFigure(new Point(Left + 0.5 * width, axis), rgb, false);
            for (int column = 0; column < columns; column++)
            {
                double y = Y(visible[series][column]);
                path.LineTo(new Point(Left + (column + 0.5) * width, axis - y), isStroked: column > 0,
                    isSmoothJoin: false);
            }

            path.LineTo(new Point(Left + (columns - 0.5) * width, axis), isStroked: false,
                isSmoothJoin: false);
        }

        // Fills are drawn at 21% opacity so overlapping channels and bars stay visible under the
        // full-opacity outlines drawn after Pop.
        dc.PushOpacity(0.21);
        if (rgb)
        {
            for (int i = 0; i < geometries.Length; i++)
            {
                dc.DrawGeometry(colors[i], null, geometries[i]);
            }
        }
        else
        {
            // Single-series bars leave a one-pixel gap between columns only when columns are at
            // least 4 pixels wide.
            double gap = width >= 4 ? 1 : 0;
            for (int column = 0; column < columns; column++)
            {
                double y = Y(visible[0][column]);
                if (y > 0)
                {
                    dc.DrawRectangle(colors[0], null,
                        new Rect(Left + column * width + gap / 2, axis - y, width - gap, y));
                }
            }
        }

        dc.Pop();
        for (int i = 0; i < geometries.Length; i++)
        {
            dc.DrawGeometry(null, new Pen(colors[i], rgb ? 1.7 : 2) { LineJoin = PenLineJoin.Round },
                geometries[i]);
            // Point markers on nonzero columns are drawn only when columns are at least 9 pixels
            // wide.
            if (width >= 9)
            {
                for (int column = 0; column < columns; column++)
                {
                    if (visible[i][column] > 0)
                    {
                        dc.DrawEllipse(colors[i], null, new Point(
                            Left + (column + 0.5) * width, axis - Y(visible[i][column])), 2.5, 2.5);
                    }
                }
            }
        }

        // 单色时画均值虚线
        double mean = Left + (_series[0].Mean - _first + 0.5) * PlotWidth / _length;
        // Mean is a bin index, so it is placed like a bin center. It is drawn only when it falls
        // inside the plot area and there are not exactly three series.
        if (!rgb && mean >= Left && mean <= Left + PlotWidth)
        {
            Pen meanLine = new((Brush)FindResource("TextSecondaryBrush"), 1.5) { DashStyle = DashStyles.Dash };
            dc.DrawLine(meanLine, new Point(mean, Top), new Point(mean, axis));
        }

        if (_hover >= 0)
        {
            // 悬停 bin 所在的列
            int column = (_hover - _first) * columns / _length;
            // Uses the same floor mapping as the sampled columns, so the marker sits on the column
            // that displays the hovered bin.
            double x = Left + (column + 0.5) * width;
            Pen hoverLine = new((Brush)FindResource("TextPrimaryBrush"), 1);
            dc.DrawLine(hoverLine, new Point(x, Top), new Point(x, axis));
            for (int series = 0; series < geometries.Length; series++)
            {
                dc.DrawEllipse(colors[series], hoverLine, new Point(x, axis - Y(visible[series][column])),
                    4, 4);
            }
        }
    }

    /// <summary>
    /// Any name other than R, V, G, B or U falls back to the AccentTextBrush resource, which must
    /// exist.
    /// </summary>
    private Brush Color(HistogramSeries series) => series.Name switch
    {
        "R" or "V" => Brushes.IndianRed,
        "G" => Brushes.MediumSeaGreen,
        "B" or "U" => Brushes.DodgerBlue,
        _ => (Brush)FindResource("AccentTextBrush"),
    };
}
