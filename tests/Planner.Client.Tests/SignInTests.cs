/*
 * Drives the client's startup and sign-in flow through MainWindowViewModel against a running
 * Harness server, checking which view is current, the refusal text left on Login.UpdateVersion and
 * what ClientSettings keeps between runs. Each UI test starts its own harness and disposes it at
 * the end. Clients are started either by hand with StartAsync or through the harness helper. The
 * last test needs no server and checks the Optional JSON options on their own.
 */
using Avalonia.Headless.XUnit;
using Planner.Client.Services;
using Planner.Client.ViewModels;
using Planner.Contracts;
using Planner.Contracts.Common;
using System.Text.Json;
using Xunit;

namespace Planner.Client.Tests;

public class SignInTests
{
    [AvaloniaFact]
    public async Task Start_shows_sign_in_filled_from_the_last_sign_in()
    {
        await using var harness = await Harness.StartAsync();
        // Saved before the view model exists, so StartAsync has a previous sign-in to read; the
        // assertion below expects both the server and the email to come back into Login.
        new ClientSettings { Server = harness.Url, Email = "ada@planner.local" }.Save();
        var main = new MainWindowViewModel();

        await main.StartAsync();

        Assert.False(main.IsStarting);
        Assert.Same(main.Login, main.CurrentView);
        Assert.Equal((harness.Url, "ada@planner.local"), (main.Login!.Server, main.Login.Email));
        Assert.False(main.UpdateBanner.UpdateBannerVisible);
    }

    [AvaloniaFact]
    public async Task Sign_in_opens_the_workspace_and_sign_out_returns()
    {
        await using var harness = await Harness.StartAsync();
        var main = await harness.StartClientAsync("ada@planner.local");

        Assert.Same(main.Workspace, main.CurrentView);
        Assert.Null(main.Login!.UpdateVersion);
        // Live updates arrive asynchronously after sign-in, so the test polls for the connection
        // text instead of asserting at once.
        await Harness.Until(() => main.Workspace!.ConnectionText == "Live updates");
        Assert.Equal(harness.Url, ClientSettings.Load().Server);

        main.Workspace!.SignOutCommand.Execute(null);

        Assert.Null(main.Workspace);
        Assert.Same(main.Login, main.CurrentView);
        Assert.Equal("ada@planner.local", main.Login.Email);
    }

    [AvaloniaFact]
    public async Task Sign_in_refusals_show_why_and_stay_on_sign_in()
    {
        await using var harness = await Harness.StartAsync();

        var wrong = await harness.StartClientAsync("ada@planner.local", "not-the-password");
        var inactive = await harness.StartClientAsync("finn@planner.local");
        var noServer = new MainWindowViewModel();
        await noServer.StartAsync();
        await noServer.Login!.LoginCommand.ExecuteAsync(null);

        Assert.Equal("Wrong email or password.", wrong.Login!.UpdateVersion);
        Assert.Contains("inactive", inactive.Login!.UpdateVersion);
        Assert.Contains("server's address", noServer.Login.UpdateVersion);
        Assert.All([wrong, inactive, noServer], m => Assert.Same(m.Login, m.CurrentView));
    }

    [AvaloniaFact]
    public async Task Sign_in_to_a_server_that_is_not_there_says_so()
    {
        var main = new MainWindowViewModel();
        await main.StartAsync();
        main.Login!.Server = "http://127.0.0.1:1";

        await main.Login.LoginCommand.ExecuteAsync(null);

        Assert.StartsWith("Cannot reach the server", main.Login.UpdateVersion);
    }

    [AvaloniaFact]
    public void Optional_json_leaves_unset_out_and_keeps_set_and_cleared()
    {
        var patch = new ProjectPatch { Name = Optional<string>.From("Apollo"), Summary = Optional<string?>.From(null) };

        var json = JsonSerializer.Serialize(patch, OptionalJson.CreateOptions());
        var back = JsonSerializer.Deserialize<ProjectPatch>(json, OptionalJson.CreateOptions())!;

        // Health was never set, so it is left out entirely, while Summary was set to null and is
        // written as null; property names come out in camel case.
        Assert.Equal("""{"name":"Apollo","summary":null}""", json);
        Assert.Equal("Apollo", back.Name.Or("?"));
        Assert.True(back.Summary.IsSet);
        // Summary round-trips as set-with-null, so Or returns that null rather than the fallback.
        Assert.Null(back.Summary.Or("kept"));
        Assert.False(back.Health.IsSet);
    }
}
