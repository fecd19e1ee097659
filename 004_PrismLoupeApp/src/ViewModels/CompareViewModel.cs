using CommunityToolkit.Mvvm.ComponentModel;
namespace PrismLoupe.App.ViewModels;
public sealed partial class CompareViewModel : ObservableObject
{
    [ObservableProperty] private CompareMode _mode;
}
