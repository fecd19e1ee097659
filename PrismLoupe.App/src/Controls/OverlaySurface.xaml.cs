/*
 * Code-behind that wires toolbar buttons to the OverlayCanvas named Canvas and to the
 * OverlayViewModel in DataContext. Canvas events drive the zoom label and the readout, and the
 * help text shows only while the readout is empty. The same surface also runs inside
 * ImmersiveOverlayWindow, where the full-screen button closes that window instead.
 */
using System.Windows;
using Microsoft.Win32;
using PrismLoupe.App.Services;
using PrismLoupe.App.ViewModels;

namespace PrismLoupe.App.Controls;
public partial class OverlaySurface {
  /// <summary>
  /// Every handler assumes DataContext is an OverlayViewModel; the cast fails otherwise.
  /// </summary>
  OverlayViewModel Model => (OverlayViewModel)DataContext;
  public OverlaySurface() { InitializeComponent();
    // Example: a scale of 1.5 shows as 150%.
    Canvas.ZoomChanged+=scale=>Scale.Content=$"{scale:0.#%}";
    Canvas.Readout+=text=>{Reading.Text=text;Help.Visibility=text.Length==0?Visibility.Visible:Visibility.Collapsed;};
    Loaded+=(_,_)=>Fullscreen.Content=Window.GetWindow(this) is ImmersiveOverlayWindow?"退出  Esc":"全屏"; }
  void DirectionClick(object sender,RoutedEventArgs e)=>Model.Vertical=!Model.Vertical;
  void FitClick(object sender,RoutedEventArgs e)=>Canvas.Fit(); void ZoomIn(object sender,RoutedEventArgs e)=>Canvas.Zoom(1.25);
  void ZoomOut(object sender,RoutedEventArgs e)=>Canvas.Zoom(.8); void ActualClick(object sender,RoutedEventArgs e)=>Canvas.Zoom(0);
  void FullscreenClick(object sender,RoutedEventArgs e){
    if(Window.GetWindow(this) is ImmersiveOverlayWindow window){window.Close();return;}
    // Shares the view model, so the bitmaps, divider and direction carry over; ShowDialog blocks
    // until the window closes.
    new ImmersiveOverlayWindow{Owner=Window.GetWindow(this),DataContext=Model}.ShowDialog(); }
  async void BrowseClick(object sender,RoutedEventArgs e){ var dialog=new OpenFileDialog{Filter=MediaFile.Filter,Multiselect=true,AddExtension=false};
    if(dialog.ShowDialog()==true)await Model.SetFilesAsync(dialog.FileNames); }
  /// <summary>
  /// Skips the request while a save or other work is running.
  /// </summary>
  async void SaveClick(object sender,RoutedEventArgs e){ if(Model.SaveCommand.IsRunning||Model.Busy)return;
    // Suggests the first file's name plus "_overlay", in the cleaned first path's folder.
    var dialog=new SaveFileDialog{Filter="PNG|*.png|JPEG|*.jpg|BMP|*.bmp|TIFF|*.tiff|BGRA32 RAW|*.raw|所有文件|*.*",FileName=Path.GetFileNameWithoutExtension(Model.FirstName)+"_overlay",InitialDirectory=Path.GetDirectoryName(PathInput.Clean(Model.FirstPath)),AddExtension=true};
    if(dialog.ShowDialog()==true){Model.OutputPath=dialog.FileName;await Model.SaveCommand.ExecuteAsync(null);} }
}
