/*
 * Rebuilds a three-column team grid whenever the bound view model changes or reports a new
 * selected team, and stays subscribed to only the current view model. Each render clears and
 * refills the grid and header.
 */
using Avalonia.Controls;
using Avalonia.Input;
using AtomUI.Desktop.Controls;
using Planner.Client.UI.Backgrounds;
using Planner.Client.ViewModels;

namespace Planner.Client.Views;

public partial class TeamsTrayView : UserControl
{
    /// <summary>
    /// Fixed column count: teams past the third are not shown.
    /// </summary>
    private const int MainColumnCount = 3;

    public TeamsTrayView()
    {
        InitializeComponent();

        DataContextChanged += OnDataContextChanged;
        ProjectRow.KeyDown += OnTeamIdentityKeyDown;
        UserRow.KeyDown += OnTeamIdentityKeyDown;
        ReloadButton.PointerPressed += OnAlphaButtonPointerPressed;
    }

    /// <summary>The view model whose SelectedTeamChanged this view listens to.</summary>
    private TeamsViewModel? _subscribedViewModel;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Detaching the previous model first stops its later selection changes from re-rendering
        // this view.
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.SelectedTeamChanged -= OnSelectedTeamChanged;
        }
        // Becomes null for any other context, so the next change has nothing to detach.
        _subscribedViewModel = DataContext as TeamsViewModel;
        if (DataContext is TeamsViewModel viewModel)
        {
            viewModel.SelectedTeamChanged += OnSelectedTeamChanged;
            RenderTeams(viewModel);
        }
    }

    private void OnSelectedTeamChanged(object? sender, EventArgs e)
    {
        if (sender is TeamsViewModel viewModel)
        {
            RenderTeams(viewModel);
        }
    }

    private void RenderTeams(TeamsViewModel viewModel)
    {
        TitleText.Text = UiLanguageService.Current.Get("tray.teams");
        HeaderHost.Content = CreateHeader();
        // Clearing both keeps columns from piling up across renders.
        TeamGrid.ColumnDefinitions.Clear();
        TeamGrid.Children.Clear();

        // With two teams, columns 0 and 1 get cards and column 2 gets an empty border.
        for (var index = 0; index < MainColumnCount; index++)
        {
            TeamGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var column = new Border
            {
                Background = UiTheme.PageBackground,
                Child = index < viewModel.Teams.Count ? CreateTeamCard(viewModel.Teams[index]) : null,
            };
            Grid.SetColumn(column, index);
            TeamGrid.Children.Add(column);
        }
    }
}
