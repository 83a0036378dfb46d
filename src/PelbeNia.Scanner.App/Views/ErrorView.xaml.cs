/*
 * Code-behind for the error view; it only loads its XAML.
 */
namespace PelbeNia.Scanner.App.Views;

public partial class ErrorView : System.Windows.Controls.UserControl
{
    public ErrorView() => InitializeComponent();
}
