/*
 * Ties the preview of a GenerateFileViewModel to this view's lifetime: the preview is switched on
 * while the view is loaded and switched off when it unloads.
 */
using System.Windows.Controls;
using PrismLoupe.App.ViewModels;

namespace PrismLoupe.App.Controls
{
    public partial class GenerateFileView : UserControl
    {
        public GenerateFileView()
        {
            InitializeComponent();
            Loaded += (_, _) => (DataContext as GenerateFileViewModel)?.SetPreviewActive(true);
            Unloaded += (_, _) => (DataContext as GenerateFileViewModel)?.SetPreviewActive(false);

            DataContextChanged += (_, e) =>
            {
                // Before the view loads, the Loaded handler will switch on whichever view model is
                // current at that point.
                if (!IsLoaded)
                {
                    return;
                }

                (e.OldValue as GenerateFileViewModel)?.SetPreviewActive(false);
                (e.NewValue as GenerateFileViewModel)?.SetPreviewActive(true);
            };
        }
    }
}
