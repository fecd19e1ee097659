/*
 * Code-behind that only loads the control's XAML layout and adds no behavior of its own.
 */
namespace PrismLoupe.App.Controls;

using System.Windows.Controls;

/// <summary>Interaction logic for ImageSpecEditor.xaml</summary>
public partial class ImageSpecEditor : UserControl
{
    public ImageSpecEditor()
    {
        InitializeComponent();
    }
}
