/*
 * Code-behind that only loads the control's XAML layout and adds no behavior of its own.
 */
namespace PrismLoupe.App.Controls;

using System.Windows.Controls;

/// <summary>Interaction logic for OutputPathEditor.xaml</summary>
public partial class OutputPathEditor : UserControl
{
    public OutputPathEditor()
    {
        InitializeComponent();
    }
}
