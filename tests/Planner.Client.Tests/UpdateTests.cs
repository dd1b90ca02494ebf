/*
 * Checks the update banner against a harness that reports a client version: a newer version is
 * downloaded as a package, and an equal version shows nothing.
 */
using Avalonia.Headless.XUnit;
using Planner.Client.ViewModels;
using Xunit;

namespace Planner.Client.Tests;

public class UpdateTests
{
    [AvaloniaFact]
    public async Task A_newer_version_is_downloaded_and_ready_and_the_sign_in_caption_follows()
    {
        await using var harness = await Harness.StartAsync("--ClientVersion=1.1.0");
        // A wrong password keeps this client on the sign-in view, so Login still exists when its
        // update caption is checked.
        var main = await harness.StartClientAsync("ada@planner.local", "wrong-password-here");

        await main.UpdateBanner.CheckAsync(harness.Url);

        Assert.Equal((true, "Planner 1.1.0 is available", 100d, true), (main.UpdateBanner.UpdateBannerVisible,
            main.UpdateBanner.UpdateBannerTitle, main.UpdateBanner.DownloadProgress, main.UpdateBanner.IsUpdateReady));
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "installer.sh")), File.ReadAllBytes(main.UpdateBanner.PackagePath!));
        Assert.True(main.Login!.IsUpdateAvailable);
    }

    [AvaloniaFact]
    public async Task The_same_version_shows_no_banner()
    {
        await using var harness = await Harness.StartAsync();
        // The name of the test treats 1.0.0 as the same version the default harness reports, so no
        // banner should appear.
        var banner = new AppVersionWidgetViewModel("1.0.0");

        await banner.CheckAsync(harness.Url);

        Assert.False(banner.UpdateBannerVisible);
    }
}
