/*
 * Main Avalonia window; its constructor loads the layout declared in its XAML.
 */
using Avalonia.Controls;

namespace LOLRLCG.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
