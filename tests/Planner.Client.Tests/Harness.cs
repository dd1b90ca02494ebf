using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using AtomUI.Desktop.Controls;
using Microsoft.AspNetCore.Builder;
using Planner.Client.Services;
using Planner.Client.ViewModels;
using PlannerServer;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(Planner.Client.Tests.Harness))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Planner.Client.Tests;

/// <summary>
/// The server stand-in, started in-process on 127.0.0.1 with a fresh copy of its seed, and clients
/// signed in to it through the sign-in view model, as the program joins them.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    public const string Password = "planner-pass-1";

    private readonly WebApplication _server;
    private readonly List<MainWindowViewModel> _clients = [];

    private Harness(WebApplication server) => _server = server;

    public string Url => _server.Urls.First();

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });

    public static async Task<Harness> StartAsync(params string[] args)
    {
        // A new GUID folder per harness, so that no test starts with settings or downloads saved
        // by an earlier one.
        ClientSettings.FilePath = Path.Combine(Path.GetTempPath(), "planner-tests", Guid.NewGuid().ToString("N"), "settings.json");
        AppVersionWidgetViewModel.DownloadFolder = Path.GetDirectoryName(ClientSettings.FilePath)!;
        // Port 0 lets the system choose a free port. The caller's args come last, so a test can
        // override the seed file or the client versions.
        var server = PlannerServerHost.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await server.StartAsync();
        return new Harness(server);
    }

    public async Task<MainWindowViewModel> StartClientAsync(string email, string password = Password)
    {
        var main = new MainWindowViewModel();
        _clients.Add(main);
        await main.StartAsync();
        main.Login!.Server = Url;
        main.Login.Email = email;
        main.Login.Password = password;
        await main.Login.LoginCommand.ExecuteAsync(null);
        // This runs only if sign-in produced a workspace, and waits until its first page is shown
        // and loading has finished. Otherwise the returned view model still holds the sign-in
        // state.
        if (main.Workspace is { } workspace) await Until(() => workspace.CurrentPage is not null && !workspace.IsLoading);
        return main;
    }

    public async Task<WorkspaceViewModel> SignInAsync(string email) => (await StartClientAsync(email)).Workspace!;

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 25 ms at most 200 times, about five seconds, then checks once more so that a
        // condition that never came true fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    public static Avalonia.Controls.Window Show(Control view)
    {
        var window = new Avalonia.Controls.Window { Width = 1200, Height = 800, Content = view };
        window.Show();
        return window;
    }

    /// <summary>Clicks the confirm's content, then the prompt's button with that text.</summary>
    public static void Answer(PopupConfirm confirm, string choice)
    {
        ((Control)confirm.Content!).RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        var prompt = (Control)((Flyout)FlyoutBase.GetAttachedFlyout(confirm)!).Content!;
        // Single throws unless exactly one button in the flyout's content shows that text.
        prompt.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().Single(b => Equals(b.Content, choice))
            .RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var client in _clients) client.Workspace?.Dispose();
        await _server.StopAsync();
        await _server.DisposeAsync();
    }
}
