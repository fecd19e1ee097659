using System.Windows.Controls;
namespace PrismLoupe.App.Controls;
public partial class TaskCenterView : UserControl { public TaskCenterView() { InitializeComponent(); } }
