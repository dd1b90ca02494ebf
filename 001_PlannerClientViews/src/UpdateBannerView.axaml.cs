using Avalonia.Controls;

namespace Planner.Client.Views;

/// <summary>
/// Thin banner about a newer version of the app. It shows download progress
/// while the update is fetched and a restart-and-install button once it is
/// ready. Visibility is driven by <c>AppVersionWidgetViewModel.UpdateBannerVisible</c>
/// via the data context.
/// </summary>
public partial class UpdateBannerView : UserControl
{
    public UpdateBannerView()
    {
        // Loads the paired XAML markup; without it the banner shows no children or bindings.
        InitializeComponent();
    }
}
