/*
 * Draws the two bitmaps of an OverlayViewModel into one on-screen rectangle, with FirstBitmap
 * before the divider and Bitmap after it. It also handles panning, zooming, dragging the divider
 * and reading out pixel values. Layout derives the scale and offset from FirstBitmap's pixel size
 * and the control size, and Zoom and mouse panning change them before calling Layout to clamp and
 * repaint. The control listens to the view model's PropertyChanged only while loaded. Pointer
 * positions are mapped back to image pixels for ReadPixel, and the results and scale go out
 * through Readout and ZoomChanged.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PrismLoupe.App.ViewModels;

namespace PrismLoupe.App.Controls;

public sealed class OverlayCanvas : FrameworkElement {
  /// <summary>
  /// While _fit is set, every Layout recomputes the scale to fit the view; zooming or panning
  /// clears it. _dragLine is decided at mouse down and chooses whether a captured drag moves the
  /// divider or pans.
  /// </summary>
  OverlayViewModel? _model; Vector _offset; Point _previous; bool _fit=true,_dragLine;
  double _scale=1; Size _pixels;
  public event Action<string>? Readout; public event Action<double>? ZoomChanged;
  public OverlayCanvas() { ClipToBounds=true;
    Loaded+=(_,_)=>Attach(DataContext as OverlayViewModel);
    // Loaded handles the first attach, so DataContextChanged only re-attaches once loaded;
    // Unloaded detaches so the view model keeps no handler.
    Unloaded+=(_,_)=>Attach(null); DataContextChanged+=(_,e)=>{if(IsLoaded)Attach(e.NewValue as OverlayViewModel);};
    SizeChanged+=(_,_)=>Layout(); }
  void Attach(OverlayViewModel? model) { if(_model!=null)_model.PropertyChanged-=Changed; _model=model;
    if(_model!=null)_model.PropertyChanged+=Changed; Layout(); }
  void Changed(object? sender,System.ComponentModel.PropertyChangedEventArgs e) { switch(e.PropertyName){
    // A new bitmap may change size, and rerunning Inspect updates the readout for the pixel under
    // the pointer.
    case nameof(OverlayViewModel.Bitmap): case nameof(OverlayViewModel.FirstBitmap): Layout(); if(IsMouseOver)Inspect(Mouse.GetPosition(this)); break;
    case nameof(OverlayViewModel.Divider): case nameof(OverlayViewModel.Vertical): case nameof(OverlayViewModel.ShowDivider): InvalidateVisual(); break; } }
  public void Fit() { _fit=true; Layout(); }
  double ScreenWidth => _pixels.Width * _scale;
  double ScreenHeight => _pixels.Height * _scale;
  /// <summary>
  /// A positive free space centres the image; otherwise the offset is clamped to [free, 0] so no
  /// gap opens at an edge. Example: a 1000 px image in an 800 px view gives [-200, 0].
  /// </summary>
  double Limit(double n, double free) => free >= 0 ? free / 2 : Math.Clamp(n, free, 0);
  void Layout() {
    InvalidateVisual(); var bmp=_model?.FirstBitmap; if(bmp is null || ActualWidth<1 || ActualHeight<1)return;
    // A change in pixel size forces fit mode again.
    var size=new Size(bmp.PixelWidth,bmp.PixelHeight); if(_pixels!=size){_fit=true;_pixels=size;}
    // Example: an 800x600 view and a 1600x900 image give min(0.5, 0.667) = 0.5.
    if(_fit)_scale=Math.Min(ActualWidth/_pixels.Width,ActualHeight/_pixels.Height);
    _offset.X=Limit(_offset.X,ActualWidth-ScreenWidth); _offset.Y=Limit(_offset.Y,ActualHeight-ScreenHeight);
    // Magnified pixels stay sharp blocks; reductions are smoothed.
    RenderOptions.SetBitmapScalingMode(this,_scale>=1?BitmapScalingMode.NearestNeighbor:BitmapScalingMode.Linear);
    ZoomChanged?.Invoke(_scale);
  }
  public void Zoom(double factor, Point? point=null) { if(_model?.FirstBitmap is null || _pixels.Width<=0)return;
    _fit=false; var p=point??new Point(ActualWidth/2,ActualHeight/2);
    // Factor 0 means actual size. Min/Max against the current scale stop a scale already outside
    // 0.01–64 from jumping.
    double next=factor==0?1:Math.Clamp(_scale*factor,Math.Min(.01,_scale),Math.Max(64,_scale));
    // Keeps the image point under p fixed. Example: p=(400,300), offset 0, scale 1→2 gives offset
    // (-400,-300), which Layout then clamps.
    _offset=(Vector)p-((Vector)p-_offset)*(next/_scale); _scale=next; Layout(); }
  /// <summary>
  /// Rounds the fractional divider up to a whole source pixel. Example: 0.5 of 101 px gives 51,
  /// which is 102 screen px at scale 2.
  /// </summary>
  double LinePosition => _model!.Vertical ? _offset.X+Math.Ceiling(_model.Divider*_pixels.Width)*_scale : _offset.Y+Math.Ceiling(_model.Divider*_pixels.Height)*_scale;
  protected override void OnRender(DrawingContext dc) {
    // The transparent fill makes the whole control hit-testable, so mouse events also arrive over
    // empty areas.
    dc.DrawRectangle(Brushes.Transparent,null,new Rect(RenderSize));
    if(_model?.FirstBitmap is not {} first || _model.Bitmap is not {} second)return;
    var rect=new Rect(_offset.X,_offset.Y,ScreenWidth,ScreenHeight);
    if(!_model.ShowDivider) { dc.DrawImage(second,rect); return; }
    bool v=_model.Vertical; double line=LinePosition;
    // Both images fill the same rectangle, each clipped to its side; widths floor at 0 when the
    // line falls outside the image.
    var left=v?new Rect(rect.Left,rect.Top,Math.Max(0,line-rect.Left),rect.Height):new Rect(rect.Left,rect.Top,rect.Width,Math.Max(0,line-rect.Top));
    dc.PushClip(new RectangleGeometry(left)); dc.DrawImage(first,rect); dc.Pop();
    var right=v?new Rect(line,rect.Top,Math.Max(0,rect.Right-line),rect.Height):new Rect(rect.Left,line,rect.Width,Math.Max(0,rect.Bottom-line));
    dc.PushClip(new RectangleGeometry(right)); dc.DrawImage(second,rect); dc.Pop();
    var a=v?new Point(line,rect.Top):new Point(rect.Left,line); var b=v?new Point(line,rect.Bottom):new Point(rect.Right,line);
    // A wide dark line under a thin white one keeps the divider visible on any content.
    dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(90,0,0,0)),4),a,b); dc.DrawLine(new Pen(Brushes.White,1.6),a,b);
    var center=v?new Point(line,ActualHeight/2):new Point(ActualWidth/2,line);
    // Centred on the viewport rather than the image; needs a PrimaryBrush resource.
    dc.DrawEllipse((Brush)FindResource("PrimaryBrush"),new Pen(Brushes.White,1.5),center,14,14);
    var pen=new Pen(Brushes.White,1.6);
    foreach(int direction in new[]{-1,1}) {
      // Mirrors the chevron for each direction and swaps axes for a horizontal divider.
      Point P(double x,double y)=>center+(v?new Vector(direction*x,y):new Vector(y,direction*x));
      dc.DrawLine(pen,P(3,-4),P(7,0)); dc.DrawLine(pen,P(7,0),P(3,4)); }
  }
  /// <summary>
  /// Without a visible divider, the side is decided by the control's horizontal midpoint.
  /// </summary>
  internal string? DropSide(Point point) => _model?.HasImage==true ? _model.ShowDivider?(_model.Vertical?point.X:point.Y)<LinePosition?"A":"B":point.X<ActualWidth/2?"A":"B":null;
  bool AtLine(Point p) => _model?.ShowDivider==true && Math.Abs((_model.Vertical?p.X:p.Y)-LinePosition)<=16;
  void MoveLine(Point point) { if(_model is null)return; double value=_model.Vertical?point.X-_offset.X:point.Y-_offset.Y;
    // Inverse of LinePosition without rounding. Example: X 300, offset 100, scale 2, width 200
    // gives 0.5.
    double source=_model.Vertical?_pixels.Width:_pixels.Height; _model.Divider=Math.Clamp(value/(_scale*source),0,1); }
  protected override void OnMouseDown(MouseButtonEventArgs e) { if(_model?.Bitmap is null || e.ChangedButton is not (MouseButton.Left or MouseButton.Middle))return;
    _previous=e.GetPosition(this); if(e.ClickCount==2){Fit();return;}
    // The left button drags the divider when pressed near it, in fit mode or with Shift held, and
    // the line jumps to the pointer at once; otherwise the drag pans.
    _dragLine=e.ChangedButton==MouseButton.Left&&_model.ShowDivider&&(AtLine(_previous)||_fit||Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); if(_dragLine)MoveLine(_previous); CaptureMouse();
    e.Handled=true; }
  protected override void OnMouseMove(MouseEventArgs e) { var p=e.GetPosition(this);
    // Panning clears _fit so a resize no longer refits.
    if(IsMouseCaptured) { if(_dragLine)MoveLine(p); else { _offset+=p-_previous; _fit=false; Layout(); } _previous=p; }
    Cursor=(IsMouseCaptured?_dragLine:AtLine(p))?_model?.Vertical==true?Cursors.SizeWE:Cursors.SizeNS:Cursors.Hand;
    Inspect(p); }
  /// <summary>
  /// Floor rather than truncation maps points just left of or above the image to -1, not 0.
  /// </summary>
  void Inspect(Point point) { var v=((Vector)point-_offset)/_scale; Readout?.Invoke(_model?.ReadPixel((int)Math.Floor(v.X),(int)Math.Floor(v.Y))??""); }
  protected override void OnMouseLeave(MouseEventArgs e) => Readout?.Invoke("");
  protected override void OnMouseUp(MouseButtonEventArgs e) { if(IsMouseCaptured)ReleaseMouseCapture(); }
  protected override void OnMouseWheel(MouseWheelEventArgs e) { if(_model?.Bitmap is null)return;
    // Each 120-unit wheel notch scales by 1.2, anchored at the pointer.
    Zoom(Math.Pow(1.2,e.Delta/120.0),e.GetPosition(this)); Inspect(e.GetPosition(this)); e.Handled=true; }
}
