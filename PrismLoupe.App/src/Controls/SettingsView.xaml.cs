/*
 * Code-behind for the settings panel, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PrismLoupe.App.Controls
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }
    }
}
