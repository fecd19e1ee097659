/*
 * Draws a row of 22 by 25 pixel cells, one per HexByteDisplay item, with rounded highlight boxes
 * for differing and selected bytes and centered hex text. Clicking a cell passes its item to
 * SelectCommand. While the control is loaded it subscribes to PropertyChanged on every item of the
 * current list, so flag changes on an item redraw the strip without a new list. Attach and Detach
 * keep one set of subscriptions, moving it when Items is replaced and dropping it on unload. Text
 * layouts are cached in a static dictionary shared by all strips and flushed when the text brush
 * or DPI changes.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PrismLoupe.App.ViewModels;

namespace PrismLoupe.App.Controls;

/// <summary>
/// 逐字节的 hex 条: 每格 22px, 差异与选中格高亮, 点击执行 <c>SelectCommand</c>。
/// </summary>
public sealed class HexByteStrip : FrameworkElement
{
    /// <summary>
    /// Replacing Items re-measures, because the width depends on the count, and re-renders;
    /// OnItemsChanged moves the item subscriptions to the new list.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(IReadOnlyList<HexByteDisplay>), typeof(HexByteStrip),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure |
                                      FrameworkPropertyMetadataOptions.AffectsRender, OnItemsChanged));
    public static readonly DependencyProperty SelectCommandProperty = DependencyProperty.Register(
        nameof(SelectCommand), typeof(ICommand), typeof(HexByteStrip));

    private const double CellWidth = 22.0, CellHeight = 25.0;
    private static readonly Typeface Typeface = new("Consolas");
    // 按文本缓存 FormattedText, 免得每轮 InvalidateVisual 都逐格重建。WPF 渲染单线程,静态共享安全。
    private static readonly Dictionary<string, FormattedText> Glyphs = new();

    /// <summary>
    /// Holds the list whose items currently carry ItemOnPropertyChanged, or null when nothing is
    /// subscribed. This lets Attach refuse to subscribe twice and lets Detach unsubscribe from the
    /// list it actually attached to, even after Items has changed.
    /// </summary>
    private IReadOnlyList<HexByteDisplay>? _subscribed;
    private static Brush? _glyphBrush; // 主题换色时字跟着 TextPrimary, 缓存清空
    private static double _dpi; // 多屏拖动: 同色换 DPI 照样清缓存
    private int _hover = -1;

    public HexByteStrip()
    {
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        Cursor = Cursors.Hand;
    }

    public IReadOnlyList<HexByteDisplay>? Items
    {
        get => (IReadOnlyList<HexByteDisplay>?)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public ICommand? SelectCommand
    {
        get => (ICommand?)GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    /// <summary>
    /// Width grows with the item count: 16 items give 352 by 25 pixels, and no items give zero
    /// width.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new((Items?.Count ?? 0) * CellWidth, CellHeight);

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (Items is not { } items)
        {
            return;
        }

        Brush text = TryFindResource("TextPrimaryBrush") as Brush ?? Brushes.Black;
        Brush errorBrush = TryFindResource("DifferenceBackgroundBrush") as Brush ?? Brushes.MistyRose;
        Brush errorLight = TryFindResource("DifferenceStrongBackgroundBrush") as Brush ?? Brushes.LightPink;
        Brush error = TryFindResource("DifferenceBorderBrush") as Brush ?? Brushes.IndianRed;
        Pen errorFrame = new(error, 1);
        Pen selection = new(error, 2.0);
        Pen focus = new(error, 1.0);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The cache key is only the text, so cached layouts keep the brush and DPI they were built
        // with. A new brush instance after a theme change, or a new DPI after moving between
        // monitors, makes them stale.
        if (!ReferenceEquals(_glyphBrush, text) || _dpi != dpi)
        {
            Glyphs.Clear();
            _glyphBrush = text;
            _dpi = dpi;
        }

        // A transparent fill makes the whole strip hit-testable, so clicks and hovers between
        // cells still reach the handlers.
        drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        for (int column = 0; column < items.Count; column++)
        {
            HexByteDisplay item = items[column];
            // Cells are inset by one pixel on every side, so column 3 draws at x 67 with width 20.
            var cell = new Rect(column * CellWidth + 1, 1, CellWidth - 2, CellHeight - 2);
            Brush? fill = null;
            Pen? pen = null;
            Brush copyText = text;
            // The checks run from weakest to strongest, so a primary selection overrides a
            // counterpart selection, which overrides the difference highlight.
            if (item.Different)
            {
                fill = errorBrush;
                pen = errorFrame;
            }

            if (item.IsCounterpartSelected)
            {
                fill = TryFindResource("SurfaceMutedBrush") as Brush;
                pen = selection;
            }

            if (item.IsPrimarySelected) // 被选格: 满 ErrorLight 填充
            {
                fill = errorLight;
                pen = focus;
                copyText = text;
            }

            if (fill != null || pen != null)
            {
                drawingContext.DrawRoundedRectangle(fill, pen, cell, 3, 3);
            }

            // Every cell uses the same text brush, so a layout cached for one cell fits every cell
            // showing the same text.
            if (!Glyphs.TryGetValue(item.Text, out FormattedText? glyph))
            {
                Glyphs[item.Text] = glyph = new FormattedText(
                    item.Text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    Typeface, 12, copyText, dpi);
            }

            drawingContext.DrawText(glyph, new Point(
                cell.X + (cell.Width - glyph.Width) / 2, cell.Y + (cell.Height - glyph.Height) / 2));
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (Items is not { } items)
        {
            return;
        }

        // Dividing the x position by the cell width picks the cell: x 50 maps to column 2, which
        // spans 44 to 66.
        int column = (int)(e.GetPosition(this).X / CellWidth);
        if (column is < 0 || column >= items.Count)
        {
            return;
        }

        HexByteDisplay item = items[column];
        if (SelectCommand?.CanExecute(item) == true)
        {
            SelectCommand.Execute(item);
        }

        // The click is marked handled even when there is no command or it cannot execute.
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (Items is not { } items)
        {
            return;
        }

        // 挪到另一格才换 ToolTip 内容
        int column = (int)(e.GetPosition(this).X / CellWidth);
        if (column == _hover)
        {
            return;
        }

        _hover = column;
        // Placeholder cells showing "--" get no tooltip. Other cells show the file offset as eight
        // hex digits, so offset 4096 gives 0x00001000 followed by the cell text.
        ToolTip = column is >= 0 && column < items.Count && items[column].Text != "--"
            ? $"0x{items[column].FileOffset:X8} · {items[column].Text}"
            : null;
    }

    private static void OnItemsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var strip = (HexByteStrip)dependencyObject;
        // Unsubscribing from the old list before attaching to the new one keeps each item
        // subscribed at most once. If the control is not loaded yet, Attach does nothing and the
        // Loaded handler subscribes later.
        strip.Detach();
        strip._hover = -1; // 换文件时旧光标位置对应什么都不是
        strip.ToolTip = null;
        strip.Attach();
        strip.InvalidateMeasure();
        strip.InvalidateVisual();
    }

    private void Attach()
    {
        // Subscribes only when loaded and not already attached, so a Loaded event after an Items
        // change that already attached adds no second handler.
        if (_subscribed != null || !IsLoaded || Items == null)
        {
            return;
        }

        foreach (HexByteDisplay item in Items)
        {
            item.PropertyChanged += ItemOnPropertyChanged;
        }

        _subscribed = Items;
    }

    private void Detach()
    {
        if (_subscribed == null)
        {
            return;
        }

        foreach (HexByteDisplay item in _subscribed)
        {
            item.PropertyChanged -= ItemOnPropertyChanged;
        }

        _subscribed = null;
    }

    /// <summary>
    /// Any property change on any item redraws the whole strip, keeping highlights in step with the
    /// item flags.
    /// </summary>
    private void ItemOnPropertyChanged(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();
}
