/*
 * Main application window that loads its markup and, when About is clicked, opens a modal About
 * dialog bound to the same data context.
 */
using Avalonia.Interactivity;
using AtomUI.Desktop.Controls;
using Planner.Client.ViewModels;

namespace Planner.Client.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private async void OnAboutClick(object? sender, RoutedEventArgs e)
    {
        var aboutWindow = new AboutWindow { DataContext = DataContext };
        // ShowDialog with this window as owner blocks input to the main window until the dialog
        // closes.
        await aboutWindow.ShowDialog(this);
    }
}
