/*
 * Code-behind that only loads the control's XAML layout and adds no behavior of its own.
 */
namespace PrismLoupe.App.Controls;

using System.Windows.Controls;

/// <summary>Interaction logic for ImageMathView.xaml</summary>
public partial class ImageMathView : UserControl
{
    public ImageMathView()
    {
        InitializeComponent();
    }
}
