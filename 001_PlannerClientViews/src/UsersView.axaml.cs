/*
 * Blocks key presses and text entry inside the view while its UsersViewModel reports loading,
 * handling both events on their tunnel pass so child controls never receive them.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Planner.Client.ViewModels;

namespace Planner.Client.Views;

public partial class UsersView : UserControl
{
    public UsersView()
    {
        InitializeComponent();

        AddHandler(
            KeyDownEvent,
            BlockInputWhileLoading,
            RoutingStrategies.Tunnel);

        AddHandler(
            TextInputEvent,
            BlockInputWhileLoading,
            RoutingStrategies.Tunnel);
    }

    private void BlockInputWhileLoading(
        object? sender,
        RoutedEventArgs e)
    {
        // Any other or null DataContext lets input through.
        if (DataContext is UsersViewModel viewModel
            && viewModel.IsLoading)
        {
            e.Handled = true;
        }
    }
}
