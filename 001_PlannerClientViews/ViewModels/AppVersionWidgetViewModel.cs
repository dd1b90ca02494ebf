using System.Diagnostics;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Planner.Client.Services;
using Planner.Client.UI.Backgrounds;
using Planner.Contracts;

namespace Planner.Client.ViewModels;

/// <summary>
/// Behind the update banner: asks a server for the latest client version and, when it is newer than
/// the running one, downloads its package and offers to install it.
/// </summary>
public partial class AppVersionWidgetViewModel(string appVersion) : ObservableObject
{
    [ObservableProperty]
    private bool _updateBannerVisible;

    [ObservableProperty]
    private string? _updateBannerTitle;

    [ObservableProperty]
    private string? _updateBannerDetail;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private bool _isUpdateReady;

    [ObservableProperty]
    private bool _isInstalling;

    private string? _checkedVersion;

    public string AppVersion { get; } = appVersion;

    public string? PackagePath { get; private set; }

    /// <summary>Where downloaded packages are kept.</summary>
    public static string DownloadFolder { get; set; } = Path.Combine(Path.GetTempPath(), "planner-updates");

    public Geometry UpdateBannerIcon => UiIcons.Download;

    /// <summary>A failed check leaves the banner as it was; a failed download says why.</summary>
    public async Task CheckAsync(string server)
    {
        ClientRelease latest;
        PlannerApi api;
        try
        {
            api = new PlannerApi(server);
            latest = await api.GetAsync<ClientRelease>("api/client/latest");
        }
        catch (ApiException)
        {
            return;
        }
        if (!Version.TryParse(latest.Version, out var version) || version <= Version.Parse(AppVersion)
            || latest.Version == _checkedVersion)
        {
            return;
        }
        _checkedVersion = latest.Version;
        UpdateBannerTitle = $"Planner {latest.Version} is available";
        UpdateBannerDetail = "Downloading…";
        DownloadProgress = 0;
        IsUpdateReady = false;
        UpdateBannerVisible = true;
        try
        {
            PackagePath = await DownloadAsync(api, latest.Version);
            UpdateBannerDetail = null;
            IsUpdateReady = true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
        {
            _checkedVersion = null;
            UpdateBannerDetail = $"The download failed: {e.Message}";
        }
    }

    private async Task<string> DownloadAsync(PlannerApi api, string version)
    {
        using var response = await api.DownloadAsync("api/client/package");
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        Directory.CreateDirectory(DownloadFolder);
        var path = Path.Combine(DownloadFolder, $"planner-{version}-{response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "setup"}");
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                if (total > 0) DownloadProgress = 100.0 * received / total.Value;
            }
        }
        DownloadProgress = 100;
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        }
        return path;
    }

    /// <summary>Starts the package as the installer, handing it this program's path, then closes.</summary>
    [RelayCommand]
    private void RestartAndInstall()
    {
        IsInstalling = true;
        try
        {
            var installer = new ProcessStartInfo(PackagePath!) { UseShellExecute = false };
            installer.ArgumentList.Add(Environment.ProcessPath!);
            Process.Start(installer);
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        {
            UpdateBannerDetail = $"The installer did not start: {e.Message}";
            IsInstalling = false;
        }
    }
}
