/*
 * Code-behind for the main window that only loads its XAML content.
 */
using Avalonia.Controls;

namespace Valdazo;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
