/*
 * Code-behind for the main window; App assigns its DataContext.
 */
namespace PelbeNia.Scanner.App;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow() => InitializeComponent();
}
