using System.Windows;
namespace PrismLoupe.App.Controls;
public partial class CompareView : Window
{
    public CompareView() => InitializeComponent();
}
