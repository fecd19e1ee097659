/*
 * Loads the control's element tree from its markup and has no other behavior.
 */
using System.Windows.Controls;

namespace PrismLoupe.App.Controls
{
    public partial class FrameRangeEditor : UserControl
    {
        public FrameRangeEditor()
        {
            InitializeComponent();
        }
    }
}
