using System.Windows.Controls;
namespace PrismLoupe.App.Controls; public partial class ValidationSummary : UserControl { public ValidationSummary() { InitializeComponent(); } }
