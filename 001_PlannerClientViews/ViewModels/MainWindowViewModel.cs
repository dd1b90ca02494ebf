using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Planner.Client.Services;
using Planner.Client.UI.Backgrounds;

namespace Planner.Client.ViewModels;

/// <summary>
/// Behind MainWindow: the start, then the sign-in view or the signed-in workspace as CurrentView.
/// </summary>
public partial class MainWindowViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isStarting = true;

    [ObservableProperty]
    private object? _currentView;

    [ObservableProperty]
    private bool _isMenuBarVisible;

    [ObservableProperty]
    private WorkspaceViewModel? _workspace;

    public MainWindowViewModel()
    {
        UpdateBanner = new AppVersionWidgetViewModel(AppVersion);
    }

    public string AppVersion { get; } = typeof(MainWindowViewModel).Assembly.GetName().Version!.ToString(3);

    public AppVersionWidgetViewModel UpdateBanner { get; }

    public LoginViewModel? Login { get; private set; }

    public Geometry MenuIcon => UiIcons.Menu;

    public Geometry NewIssueIcon => UiIcons.AddCircle;

    public Geometry RefreshIcon => UiIcons.RefreshLine;

    /// <summary>Shows sign-in, filled from the settings, then asks the last server for updates.</summary>
    public async Task StartAsync()
    {
        var settings = ClientSettings.Load();
        Login = new LoginViewModel(this, settings);
        CurrentView = Login;
        IsStarting = false;
        if (settings.Server is { } server)
        {
            await UpdateBanner.CheckAsync(server);
        }
    }

    internal void ShowWorkspace(PlannerApi api)
    {
        Workspace = new WorkspaceViewModel(this, api);
        CurrentView = Workspace;
        _ = Workspace.StartAsync();
        _ = UpdateBanner.CheckAsync(api.Server.ToString());
    }

    internal void SignOut()
    {
        Workspace?.Dispose();
        Workspace = null;
        CurrentView = Login;
    }

    [RelayCommand]
    private void ToggleMenuBar() => IsMenuBarVisible = !IsMenuBarVisible;

    [RelayCommand]
    private void Exit() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
}
