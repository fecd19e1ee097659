using System.Windows.Controls;

namespace PrismLoupe.App.Controls;
public partial class OverlayView:UserControl { public OverlayView()=>InitializeComponent(); }
