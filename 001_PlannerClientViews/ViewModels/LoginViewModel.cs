using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Planner.Client.Services;

namespace Planner.Client.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly MainWindowViewModel _main;
    private readonly ClientSettings _settings;

    [ObservableProperty]
    private string? _server;

    [ObservableProperty]
    private string? _email;

    [ObservableProperty]
    private string? _password;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>Why sign-in failed, for the view's alert; null when there is nothing to say.</summary>
    [ObservableProperty]
    private string? _updateVersion;

    public LoginViewModel(MainWindowViewModel main, ClientSettings settings)
    {
        _main = main;
        _settings = settings;
        _server = settings.Server;
        _email = settings.Email;
        main.UpdateBanner.PropertyChanged += OnUpdateBannerChanged;
    }

    public bool IsUpdateAvailable => _main.UpdateBanner.IsUpdateReady;

    private void OnUpdateBannerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AppVersionWidgetViewModel.IsUpdateReady))
        {
            OnPropertyChanged(nameof(IsUpdateAvailable));
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        IsBusy = true;
        UpdateVersion = null;
        try
        {
            var api = new PlannerApi(Server);
            await api.SignInAsync(Email, Password, _main.AppVersion);
            _settings.Server = Server!.Trim();
            _settings.Email = Email?.Trim();
            _settings.Save();
            Password = null;
            _main.ShowWorkspace(api);
        }
        catch (ApiException e)
        {
            UpdateVersion = e.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
