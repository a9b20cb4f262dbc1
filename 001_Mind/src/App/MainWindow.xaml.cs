/*
 * The main window is laid out in XAML, and App supplies its DataContext.
 */
using System.Windows;

namespace Mind.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
