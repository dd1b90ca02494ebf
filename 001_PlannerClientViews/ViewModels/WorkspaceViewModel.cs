/*
 * Holds the signed-in workspace: it loads issues, teams, users and projects from the API, builds
 * the My issues and board pages from them, and switches CurrentPage between those page records and
 * the editor view models. StartAsync runs a first refresh, shows My issues when no page is open,
 * and starts ListenAsync, which reads the server's event stream, reloads on each change and keeps
 * the connection text and colour current. ReloadAsync always rebuilds the issue pages, but reloads
 * the teams, users and project editor pages only when asked. Open and GoBack remember the page
 * behind an editor, and Dispose cancels the listener.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Planner.Client.Services;
using Planner.Contracts;
using Planner.Contracts.Auth;

namespace Planner.Client.ViewModels;

/// <summary>
/// Display form of an issue; Project is the project's name, and "" when no loaded project matches.
/// </summary>
public sealed record IssueRow(string Key, string Title, string Status, string Project);

public sealed record MyIssuesPage(IReadOnlyList<IssueRow> Issues)
{
    public bool IsEmpty => Issues.Count == 0;
}

/// <summary>
/// One board column: a status and the issues in it.
/// </summary>
public sealed record BoardColumn(string Status, IReadOnlyList<IssueRow> Issues);

public sealed record BoardPage(string Title, IReadOnlyList<BoardColumn> Columns);

/// <summary>
/// The signed-in workspace: the server's data, the sidebar, the current page and the live-updates
/// connection.
/// </summary>
public partial class WorkspaceViewModel : ObservableObject, IDisposable
{
    private readonly MainWindowViewModel _main;
    /// <summary>
    /// Cancelled by Dispose, which ends ListenAsync.
    /// </summary>
    private readonly CancellationTokenSource _events = new();
    /// <summary>
    /// The page to return to from an editor; Open sets it and GoBack reads it.
    /// </summary>
    private object? _previousPage;

    [ObservableProperty]
    private bool _isSidebarVisible = true;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private object? _currentPage;

    /// <summary>
    /// ProjectSettingsCommand can run only while a project is chosen.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProjectSettingsCommand))]
    private ProjectDto? _currentProject;

    /// <summary>
    /// The connection indicator starts in the waiting state until ListenAsync opens the stream.
    /// </summary>
    [ObservableProperty]
    private string _connectionText = "Connecting…";

    [ObservableProperty]
    private string _connectionColor = "#FAAD14";

    public WorkspaceViewModel(MainWindowViewModel main, PlannerApi api)
    {
        _main = main;
        Api = api;
    }

    public PlannerApi Api { get; }

    public UserSummary Me => Api.Me;

    public bool CanManageUsers => Me.Role is "owner" or "admin";

    public ObservableCollection<ProjectDto> Projects { get; } = [];

    public IReadOnlyList<IssueDto> Issues { get; private set; } = [];

    public IReadOnlyList<TeamDto> Teams { get; private set; } = [];

    public IReadOnlyList<UserSummary> Users { get; private set; } = [];

    /// <summary>How many issues the page shows, and who is signed in.</summary>
    public string StatusText
    {
        get
        {
            // On a board with columns of 2, 3 and 0 issues this counts 5 and reads "5 issues · "
            // plus the user's name; other pages count every loaded issue.
            var count = CurrentPage switch
            {
                MyIssuesPage page => page.Issues.Count,
                BoardPage board => board.Columns.Sum(c => c.Issues.Count),
                _ => Issues.Count
            };
            return $"{count} {(count == 1 ? "issue" : "issues")} · {Me.DisplayName}";
        }
    }

    public async Task StartAsync()
    {
        await RefreshAsync();
        // Shows My issues only when the first refresh left no page open.
        if (CurrentPage is null) ShowMyIssues();
        // Runs in the background until Dispose cancels the token, and handles its own connection
        // errors.
        _ = ListenAsync(_events.Token);
    }

    /// <summary>Loads the issues, projects, teams and people the signed-in user may see.</summary>
    public async Task LoadAsync()
    {
        // The requests run one after another, so a failure part-way keeps the lists already
        // replaced.
        Issues = await Api.GetAsync<List<IssueDto>>("api/issues");
        Teams = await Api.GetAsync<List<TeamDto>>("api/teams");
        Users = await Api.GetAsync<List<UserSummary>>("api/users");
        var projects = await Api.GetAsync<List<ProjectDto>>("api/projects");
        Projects.Clear();
        foreach (var project in projects) Projects.Add(project);
        // Points at the freshly loaded project with the same id, or null when it is gone, which
        // also re-queries ProjectSettingsCommand.
        CurrentProject = projects.FirstOrDefault(p => p.Id == CurrentProject?.Id);
    }

    [RelayCommand]
    private Task RefreshAsync() => ReloadAsync(true);

    /// <summary>
    /// Reloads the data and the issue pages; the other pages too when asked (F5), so that a change
    /// elsewhere does not wipe an edit in progress.
    /// </summary>
    private async Task ReloadAsync(bool pagesToo)
    {
        IsLoading = true;
        try
        {
            await LoadAsync();
            // Order matters: the issue pages are always rebuilt, and when pagesToo is false every
            // other page is kept as it is before any reload case is reached. A project editor
            // reloads only when it edits an existing project and has no unsaved changes.
            CurrentPage = CurrentPage switch
            {
                MyIssuesPage => BuildMyIssues(),
                BoardPage => BuildBoard(),
                var page when !pagesToo => page,
                TeamsViewModel teams => await Reload(teams, teams.LoadAsync),
                UsersViewModel users => await Reload(users, users.LoadAsync),
                ProjectEditorViewModel { IsExisting: true, IsDirty: false } editor => await Reload(editor, editor.LoadAsync),
                var page => page
            };
            // The page may be unchanged while the issue count has moved, so StatusText is raised
            // here as well.
            OnPropertyChanged(nameof(StatusText));
        }
        catch (ApiException)
        {
            // The connection indicator tells the user the server is away; the data stays as it was.
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Lets the switch expression await a page's own load and still give back that same page.
    /// </summary>
    private static async Task<object> Reload(object page, Func<Task> load)
    {
        await load();
        return page;
    }

    [RelayCommand]
    private void ToggleSidebar() => IsSidebarVisible = !IsSidebarVisible;

    [RelayCommand]
    private void ShowMyIssues() => CurrentPage = BuildMyIssues();

    [RelayCommand]
    private void ShowBoard() => CurrentPage = BuildBoard();

    [RelayCommand]
    private void SelectProject(ProjectDto project)
    {
        // Choosing a project always opens its board.
        CurrentProject = project;
        ShowBoard();
    }

    [RelayCommand]
    private void NewIssue() => NewIssueFor(null);

    /// <summary>Opens the new-issue editor, with a team already chosen when one is given.</summary>
    public void NewIssueFor(int? teamId) => Open(new NewIssueViewModel(this, teamId));

    [RelayCommand]
    private async Task NewProjectAsync()
    {
        // A null id opens the editor for a new project.
        var editor = new ProjectEditorViewModel(this, null);
        Open(editor);
        await editor.LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasCurrentProject))]
    private async Task ProjectSettingsAsync()
    {
        var editor = new ProjectEditorViewModel(this, CurrentProject!.Id);
        Open(editor);
        await editor.LoadAsync();
    }

    private bool HasCurrentProject() => CurrentProject is not null;

    [RelayCommand]
    private async Task ShowTeamsAsync()
    {
        // The full settings page, not the panel, so archived teams stay listed.
        var teams = CreateTeams(false);
        CurrentPage = teams;
        await teams.LoadAsync();
    }

    /// <summary>The view model behind the compact teams panel; archived teams leave it.</summary>
    public TeamsViewModel CreateTeams(bool forPanel) => new(this, forPanel);

    [RelayCommand]
    private async Task ShowUsersAsync()
    {
        var users = new UsersViewModel(this);
        CurrentPage = users;
        await users.LoadAsync();
    }

    [RelayCommand]
    private void SignOut()
    {
        // The API session is ended before the main window is told to sign out.
        Api.SignOut();
        _main.SignOut();
    }

    /// <summary>Shows an editor page; GoBack returns to the page it came from.</summary>
    private void Open(object page)
    {
        // When an editor is already open, the older previous page is kept, so Board, then new
        // issue, then project editor, then GoBack returns to the board.
        _previousPage = CurrentPage is NewIssueViewModel or ProjectEditorViewModel ? _previousPage : CurrentPage;
        CurrentPage = page;
    }

    /// <summary>
    /// Issue pages are rebuilt from the current data rather than restored; with no previous page,
    /// My issues is shown.
    /// </summary>
    public void GoBack() => CurrentPage = _previousPage switch
    {
        BoardPage => BuildBoard(),
        null or MyIssuesPage => BuildMyIssues(),
        var page => page
    };

    /// <summary>
    /// Returns "" for a null id or a project that is not loaded.
    /// </summary>
    public string ProjectName(int? id) => Projects.FirstOrDefault(p => p.Id == id)?.Name ?? "";

    private IssueRow Row(IssueDto issue) => new(issue.Key, issue.Title, issue.Status, ProjectName(issue.ProjectId));

    /// <summary>
    /// Only issues assigned to the signed-in user.
    /// </summary>
    private MyIssuesPage BuildMyIssues() =>
        new(Issues.Where(i => i.AssigneeId == Me.Id).Select(Row).ToList());

    private BoardPage BuildBoard()
    {
        // With no project chosen the board spans every loaded issue.
        var issues = CurrentProject is null ? Issues : Issues.Where(i => i.ProjectId == CurrentProject.Id).ToList();
        return new BoardPage(CurrentProject?.Name ?? "All issues",
            Statuses.Issue.Select(s => new BoardColumn(s, issues.Where(i => i.Status == s).Select(Row).ToList())).ToList());
    }

    /// <summary>
    /// Reads the server's event stream and refreshes on each change; while the stream is down it
    /// retries, saying "Reconnecting…" and, after a few tries, "Offline".
    /// </summary>
    private async Task ListenAsync(CancellationToken cancellation)
    {
        // Consecutive failed connections; it sets the retry delay and the Offline threshold.
        var failures = 0;
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                using var reader = new StreamReader(await Api.OpenEventsAsync(cancellation));
                (ConnectionText, ConnectionColor) = ("Live updates", "#52C41A");
                // After a reconnection, one reload picks up changes that may have been missed
                // while the stream was down.
                if (failures > 0) await ReloadAsync(false);
                failures = 0;
                // The loop ends when the stream closes; that counts as a failure below and the
                // connection is retried.
                while (await reader.ReadLineAsync(cancellation) is { } line)
                {
                    // Only event-stream "data:" lines count, with the five-character prefix
                    // removed; any event that deserializes causes a reload, whatever it contains.
                    if (line.StartsWith("data:") && JsonSerializer.Deserialize<ChangeEvent>(line[5..], PlannerApi.Json) is not null)
                    {
                        await ReloadAsync(false);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // Cancellation by Dispose ends the listener without changing the indicator.
                return;
            }
            catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
            {
                // the server went away; try again below
            }
            // Failures 1 to 3 show "Reconnecting…" and the fourth onwards "Offline".
            failures++;
            (ConnectionText, ConnectionColor) = failures > 3 ? ("Offline", "#FF4D4F") : ("Reconnecting…", "#FAAD14");
            try
            {
                // Waits 1, 2, 3, 4 seconds, then 5 seconds for every later retry.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(failures, 5)), cancellation);
            }
            catch (OperationCanceledException)
            {
                // Disposing during the wait also ends the listener.
                return;
            }
        }
    }

    /// <summary>
    /// Stops ListenAsync; a refresh already running still finishes.
    /// </summary>
    public void Dispose() => _events.Cancel();
}
