using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Planner.Client.Services;
using Planner.Contracts;
using Planner.Contracts.Auth;

namespace Planner.Client.ViewModels;

/// <summary>The new-issue editor page. The server gives the issue its key.</summary>
public partial class NewIssueViewModel : ObservableObject
{
    private readonly WorkspaceViewModel _workspace;

    [ObservableProperty]
    private string? _title;

    [ObservableProperty]
    private string? _description;

    [ObservableProperty]
    private TeamDto? _team;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Milestones))]
    private ProjectDto? _project;

    [ObservableProperty]
    private MilestoneDto? _milestone;

    [ObservableProperty]
    private string _status = Statuses.Issue[0];

    [ObservableProperty]
    private UserSummary? _assignee;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isSaving;

    public NewIssueViewModel(WorkspaceViewModel workspace, int? teamId)
    {
        _workspace = workspace;
        Teams = workspace.Teams.Where(t => !t.IsArchived).ToList();
        People = workspace.Users.Where(u => u.IsActive).ToList();
        _team = Teams.FirstOrDefault(t => t.Id == teamId);
        _project = workspace.CurrentProject;
        _assignee = People.FirstOrDefault(u => u.Id == workspace.Me.Id);
    }

    public IReadOnlyList<TeamDto> Teams { get; }

    public IReadOnlyList<ProjectDto> Projects => _workspace.Projects;

    public IReadOnlyList<MilestoneDto> Milestones => Project?.Milestones ?? [];

    public IReadOnlyList<string> IssueStatuses => Statuses.Issue;

    public IReadOnlyList<UserSummary> People { get; }

    partial void OnProjectChanged(ProjectDto? value) => Milestone = null;

    /// <summary>An empty title or no team is refused here, and nothing is sent.</summary>
    [RelayCommand]
    private async Task CreateAsync()
    {
        ErrorMessage = string.IsNullOrWhiteSpace(Title) ? "An issue needs a title."
            : Team is null ? "Choose the team the issue belongs to."
            : null;
        if (ErrorMessage is not null) return;
        IsSaving = true;
        try
        {
            await _workspace.Api.PostAsync<IssueDto>("api/issues",
                new NewIssue(Team!.Id, Project?.Id, Milestone?.Id, Title!.Trim(), Description, Status, Assignee?.Id));
            await _workspace.LoadAsync();
            _workspace.GoBack();
        }
        catch (ApiException e)
        {
            ErrorMessage = e.Message;
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _workspace.GoBack();
}
