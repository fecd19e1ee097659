/*
 * Code-behind for the resize panel, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PrismLoupe.App.Controls
{
    public partial class ResizeView : UserControl
    {
        public ResizeView()
        {
            InitializeComponent();
        }
    }
}
