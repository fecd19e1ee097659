/*
 * A path box with a browse button. Path binds two-way; IsSave picks a save dialog instead of an
 * open dialog, and dropped or pasted files reach the box through SetFiles.
 */
using System.Windows;
using System.Windows.Controls;
using PrismLoupe.App.Services;

namespace PrismLoupe.App.Controls;

public partial class PathPickerControl : UserControl
{
    public static readonly DependencyProperty PathProperty = DependencyProperty.Register(nameof(Path), typeof(string), typeof(PathPickerControl),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty IsSaveProperty = DependencyProperty.Register(nameof(IsSave), typeof(bool), typeof(PathPickerControl));
    public static readonly DependencyProperty MultipleProperty = DependencyProperty.Register(nameof(Multiple), typeof(bool), typeof(PathPickerControl));

    public PathPickerControl() => InitializeComponent();

    public string Path { get => (string)GetValue(PathProperty); set => SetValue(PathProperty, value); }

    public bool IsSave { get => (bool)GetValue(IsSaveProperty); set => SetValue(IsSaveProperty, value); }

    /// <summary>Lets the open dialog pick several files, joined into one path list.</summary>
    public bool Multiple { get => (bool)GetValue(MultipleProperty); set => SetValue(MultipleProperty, value); }

    public void SetFiles(string[] files) => Path = PathInput.Join(files);

    private void Browse_OnClick(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.FileDialog dialog = IsSave
            ? new Microsoft.Win32.SaveFileDialog { FileName = PathInput.Clean(Path ?? "") }
            : new Microsoft.Win32.OpenFileDialog { Multiselect = Multiple };
        if (dialog.ShowDialog(Window.GetWindow(this)) == true) SetFiles(dialog.FileNames);
    }
}
