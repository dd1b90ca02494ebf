/*
 * Code-behind for a window that loads its markup-defined content and closes itself when
 * OnCloseClick runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Planner.Client.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
