/*
 * Code-behind for the processing panel, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace PrismLoupe.App.Controls
{
    public partial class ProcessingToolView : UserControl
    {
        public ProcessingToolView()
        {
            InitializeComponent();
        }
    }
}
