/*
 * Code-behind whose teams-panel click asks the bound WorkspaceViewModel for a teams view model,
 * shows it in an undecorated window owned by this view's window when there is one, and then loads
 * the teams.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Planner.Client.ViewModels;

namespace Planner.Client.Views;

public partial class WorkspaceView : UserControl
{
    public WorkspaceView()
    {
        InitializeComponent();
    }

    /// <summary>Opens the compact teams panel in a window of its own, without system decorations.</summary>
    private async void OnTeamsPanelClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not WorkspaceViewModel workspace) return;
        var teams = workspace.CreateTeams(true);
        var window = new Window
        {
            Title = "Teams",
            Width = 1280,
            Height = 460,
            SystemDecorations = SystemDecorations.None,
            Content = new TeamsTrayView { DataContext = teams }
        };
        // Subscribed before showing and loading, so a close request raised while loading still
        // closes this window.
        teams.CloseRequested += (_, _) => window.Close();
        if (TopLevel.GetTopLevel(this) is Window owner) window.Show(owner);
        else window.Show();
        await teams.LoadAsync();
    }
}
