/*
 * Avalonia user control that hands a confirmed archive request to its bound teams view model.
 */
using Avalonia.Controls;
using Planner.Client.ViewModels;

namespace Planner.Client.Views;

public partial class TeamsView : UserControl
{
    public TeamsView()
    {
        InitializeComponent();
    }

    private async void OnArchiveConfirmed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Any other or null DataContext silently ignores the event.
        if (DataContext is TeamsViewModel viewModel)
            await viewModel.ArchiveSelectedAsync();
    }
}
