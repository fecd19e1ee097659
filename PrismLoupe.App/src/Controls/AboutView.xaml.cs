/*
 * Code-behind that only loads the about page's XAML layout.
 */
using System.Windows.Controls;

namespace PrismLoupe.App.Controls;

public partial class AboutView : UserControl
{
    public AboutView() => InitializeComponent();
}
