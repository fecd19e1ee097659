/*
 * Window for text and hex comparison of two files; picking a difference block scrolls the hex rows
 * to it.
 */
using System.Windows;
using System.Windows.Controls;
using PrismLoupe.App.ViewModels;

namespace PrismLoupe.App.Controls;

public partial class CompareView : Window
{
    public CompareView() => InitializeComponent();

    private void Difference_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DataContext is CompareViewModel model && DifferenceList.SelectedItem is HexDifferenceSummary difference)
            model.GoToDifferenceCommand.Execute(difference);
    }
}
