/*
 * Backs the Users page: a directory filtered by name or email, an editor for one account's fields,
 * password, organisation role and active flag, and one UserTeamRow per team for the account's role
 * in it. FetchAsync loads users and teams; Filter rebuilds the directory rows from them, and Edit
 * copies one account into the Edit fields and builds its team rows. A team row reports each role
 * change to UsersViewModel, which refreshes every row's access text and the summary. Saving sends
 * the account first (every field for a new account, only changed fields otherwise), then the team
 * rows that changed, then fetches everything again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Planner.Client.Services;
using Planner.Contracts;
using Planner.Contracts.Auth;
using Planner.Contracts.Common;

namespace Planner.Client.ViewModels;

public partial class UserDirectoryRow(UserSummary user) : ObservableObject
{
    /// <summary>
    /// Set by Filter and Edit so the row for the edited account is highlighted.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public UserSummary User { get; } = user;

    public string DisplayName => User.DisplayName;

    public string Email => User.Email;

    public bool IsActive => User.IsActive;
}

/// <summary>The edited account's place in one team; applied when the account is saved.</summary>
public partial class UserTeamRow : ObservableObject
{
    /// <summary>
    /// A row left at this value is saved by removing the person from the team.
    /// </summary>
    public const string NotMember = "not a member";

    private readonly UsersViewModel _owner;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EffectiveAccess))]
    private string _selectedRole;

    public UserTeamRow(UsersViewModel owner, TeamDto team, string role)
    {
        _owner = owner;
        Team = team;
        // SavedRole is the baseline; SaveAsync sends only rows whose SelectedRole differs from it.
        SavedRole = _selectedRole = role;
    }

    public TeamDto Team { get; }

    /// <summary>
    /// Updated once the change has reached the server, so a later save does not send it again.
    /// </summary>
    public string SavedRole { get; set; }

    public string TeamName => Team.IsPrivate ? $"{Team.Name} (private)" : Team.Name;

    /// <summary>
    /// The first option stands for no membership; the other two are the roles sent in MemberRole.
    /// </summary>
    public IReadOnlyList<string> RoleOptions { get; } = [NotMember, "member", "lead"];

    /// <summary>What the person can do in this team, from their organisation and team roles.</summary>
    public string EffectiveAccess => _owner.EditOrganisationRole is "owner" or "admin" ? "Administers (organisation role)"
        : SelectedRole == "lead" ? "Administers the team"
        : SelectedRole == "member" ? "Works in the team"
        : Team.IsPrivate ? "Cannot see it" : "Can see its issues";

    /// <summary>
    /// A changed role alters this row's text and the owner's AccessSummary, so the owner refreshes
    /// both.
    /// </summary>
    partial void OnSelectedRoleChanged(string value) => _owner.OnTeamRowChanged();

    /// <summary>
    /// EffectiveAccess depends on the owner's EditOrganisationRole, which this row does not
    /// observe.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(nameof(EffectiveAccess));
}

/// <summary>Behind the Users page: accounts and their team access, for owners and admins.</summary>
public partial class UsersViewModel : ObservableObject
{
    private readonly WorkspaceViewModel _workspace;
    private List<UserSummary> _users = [];
    private List<TeamDto> _teams = [];
    /// <summary>
    /// The account as last loaded, compared against the Edit fields when saving; null when nothing
    /// is selected or a new account is being created.
    /// </summary>
    private UserSummary? _selected;

    [ObservableProperty] private string? _searchText;
    [ObservableProperty] private bool _hasSelection;
    [ObservableProperty] private bool _isNewUser;
    [ObservableProperty] private string? _editDisplayName;
    [ObservableProperty] private string? _editEmail;
    [ObservableProperty] private string? _editTimeZone;
    [ObservableProperty] private string? _editOrganisationRole;
    [ObservableProperty] private bool _editIsActive;
    [ObservableProperty] private string? _newPassword;
    [ObservableProperty] private string? _confirmPassword;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isLoading;

    public UsersViewModel(WorkspaceViewModel workspace)
    {
        _workspace = workspace;
    }

    public ObservableCollection<UserDirectoryRow> FilteredUsers { get; } = [];

    public ObservableCollection<UserTeamRow> TeamRows { get; } = [];

    public IReadOnlyList<string> OrganisationRoles => Statuses.OrganisationRoles;

    /// <summary>
    /// With 10 users and 3 matching the search it reads "3 of 10 users"; with no filtering and one
    /// user it reads "1 user".
    /// </summary>
    public string UserCountText => FilteredUsers.Count == _users.Count
        ? $"{_users.Count} {(_users.Count == 1 ? "user" : "users")}"
        : $"{FilteredUsers.Count} of {_users.Count} users";

    /// <summary>
    /// True only while an account that already exists on the server is open.
    /// </summary>
    public bool IsExistingUser => HasSelection && !IsNewUser;

    public string EditorTitle => IsNewUser ? "New user" : _selected?.DisplayName ?? "";

    /// <summary>Only an owner can change an owner's role.</summary>
    public bool CanEditOrganisationRole => _selected?.Role != "owner" || Me.Role == "owner";

    /// <summary>Owners and your own account cannot be deactivated.</summary>
    public bool CanEditActive => _selected is null || (_selected.Role != "owner" && _selected.Id != Me.Id);

    /// <summary>
    /// Owners and admins get one fixed sentence. For anyone else, leading "Core" and working in
    /// "Web" and "Mobile" gives "As member, sees public teams' issues; leads Core; works in Web,
    /// Mobile."
    /// </summary>
    public string AccessSummary
    {
        get
        {
            if (EditOrganisationRole is "owner" or "admin")
            {
                return $"As {EditOrganisationRole}, manages users and administers every team, private or not.";
            }
            var leads = TeamRows.Where(r => r.SelectedRole == "lead").Select(r => r.Team.Name).ToList();
            var works = TeamRows.Where(r => r.SelectedRole == "member").Select(r => r.Team.Name).ToList();
            return "As member, sees public teams' issues"
                + (leads.Count > 0 ? $"; leads {string.Join(", ", leads)}" : "")
                + (works.Count > 0 ? $"; works in {string.Join(", ", works)}" : "") + ".";
        }
    }

    private UserSummary Me => _workspace.Me;

    private PlannerApi Api => _workspace.Api;

    /// <summary>
    /// Each keystroke refilters the loaded list; the server is not queried again.
    /// </summary>
    partial void OnSearchTextChanged(string? value) => Filter();

    /// <summary>
    /// The organisation role changes every team row's access text and the summary.
    /// </summary>
    partial void OnEditOrganisationRoleChanged(string? value) => OnTeamRowChanged();

    internal void OnTeamRowChanged()
    {
        foreach (var row in TeamRows) row.Refresh();
        OnPropertyChanged(nameof(AccessSummary));
    }

    /// <summary>
    /// The call returns null, so a load leaves the current messages as they are.
    /// </summary>
    public async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            await FetchAsync();
            return null;
        });
    }

    /// <summary>The people and teams as the server has them; the edited account stays selected.</summary>
    private async Task FetchAsync()
    {
        _users = await Api.GetAsync<List<UserSummary>>("api/users");
        _teams = await Api.GetAsync<List<TeamDto>>("api/teams");
        Filter();
        // The edited account is looked up again by id and reopened, which discards unsaved edits;
        // if it has gone, the editor clears.
        if (_selected is not null) Edit(_users.FirstOrDefault(u => u.Id == _selected.Id));
    }

    /// <summary>By name or email, ignoring case.</summary>
    private void Filter()
    {
        // An empty search matches every user, because Contains("") is true.
        var search = SearchText?.Trim() ?? "";
        FilteredUsers.Clear();
        foreach (var user in _users.Where(u => u.DisplayName.Contains(search, StringComparison.OrdinalIgnoreCase)
                                               || u.Email.Contains(search, StringComparison.OrdinalIgnoreCase)))
        {
            // Rows are rebuilt on each filter, so the selection is reapplied here.
            FilteredUsers.Add(new UserDirectoryRow(user) { IsSelected = user.Id == _selected?.Id });
        }
        OnPropertyChanged(nameof(UserCountText));
    }

    [RelayCommand]
    private void SelectUser(UserDirectoryRow row)
    {
        // Opening another account also clears any earlier message.
        Edit(row.User);
        Show(null, null);
    }

    [RelayCommand]
    private void NewUser()
    {
        // Edit(null) clears the editor and gives every team row "not a member"; the defaults for a
        // new account follow.
        Edit(null);
        IsNewUser = true;
        EditOrganisationRole = "member";
        EditIsActive = true;
        HasSelection = true;
        // IsNewUser and HasSelection changed after Edit's own Notify, so the computed properties
        // are raised again.
        Notify();
        Show(null, null);
    }

    private void Edit(UserSummary? user)
    {
        _selected = user;
        IsNewUser = false;
        HasSelection = user is not null;
        EditDisplayName = user?.DisplayName;
        EditEmail = user?.Email;
        EditTimeZone = user?.TimeZone;
        EditOrganisationRole = user?.Role;
        EditIsActive = user?.IsActive ?? false;
        // Typed passwords never carry over to another account.
        NewPassword = ConfirmPassword = null;
        TeamRows.Clear();
        foreach (var team in _teams)
        {
            // With no user, no member matches, so every team starts as "not a member".
            var role = team.Members.FirstOrDefault(m => m.User.Id == user?.Id)?.Role ?? UserTeamRow.NotMember;
            TeamRows.Add(new UserTeamRow(this, team, role));
        }
        foreach (var row in FilteredUsers) row.IsSelected = row.User.Id == user?.Id;
        Notify();
    }

    /// <summary>
    /// These computed properties depend on _selected or IsNewUser and raise no notifications of
    /// their own.
    /// </summary>
    private void Notify()
    {
        foreach (var name in new[] { nameof(IsExistingUser), nameof(EditorTitle), nameof(CanEditOrganisationRole), nameof(CanEditActive), nameof(AccessSummary) })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>Creates or updates the account, then applies the team rows that changed.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // An email is required only for a new account, because an update never sends the email.
        if (string.IsNullOrWhiteSpace(EditDisplayName) || (IsNewUser && string.IsNullOrWhiteSpace(EditEmail)))
        {
            Show("A user needs a display name and an email address.", null);
            return;
        }
        // Existing accounts change their password through ResetPasswordAsync instead, so only a
        // new account is checked here.
        if (IsNewUser && PasswordProblem() is { } problem)
        {
            Show(problem, null);
            return;
        }
        await RunAsync(async () =>
        {
            var patch = new UserPatch();
            // For an existing account a field is sent only when it differs from the loaded
            // account; the name is compared after trimming.
            if (IsNewUser || EditDisplayName.Trim() != _selected!.DisplayName) patch.DisplayName = Optional<string>.From(EditDisplayName.Trim());
            if (IsNewUser || EditTimeZone != _selected!.TimeZone) patch.TimeZone = Optional<string?>.From(string.IsNullOrWhiteSpace(EditTimeZone) ? null : EditTimeZone.Trim());
            // A missing role is sent as "member".
            if (IsNewUser || EditOrganisationRole != _selected!.Role) patch.Role = Optional<string>.From(EditOrganisationRole ?? "member");
            if (IsNewUser || EditIsActive != _selected!.IsActive) patch.IsActive = Optional<bool>.From(EditIsActive);
            if (IsNewUser)
            {
                // Email and password go only with a create.
                patch.Email = Optional<string>.From(EditEmail!.Trim());
                patch.Password = Optional<string>.From(NewPassword!);
            }
            var saved = IsNewUser
                ? await Api.PostAsync<UserSummary>("api/users", patch)
                : await Api.PatchAsync<UserSummary>($"api/users/{_selected!.Id}", patch);
            // Set before the team changes: if one of them fails, the account is already saved and
            // IsNewUser is false, so trying again updates it instead of creating it a second time.
            _selected = saved;
            IsNewUser = false;
            // Only rows whose role differs from their saved role reach the server; each row counts
            // as saved right after its own call.
            foreach (var row in TeamRows.Where(r => r.SelectedRole != r.SavedRole))
            {
                var path = $"api/teams/{row.Team.Id}/members/{saved.Id}";
                // "not a member" removes the membership; any other role adds or changes it with a
                // PUT.
                if (row.SelectedRole == UserTeamRow.NotMember) await Api.DeleteAsync(path);
                else await Api.PutAsync<TeamDto>(path, new MemberRole(row.SelectedRole));
                row.SavedRole = row.SelectedRole;
            }
            // The refetch rebuilds the directory and the team rows from the server's state.
            await FetchAsync();
            return $"Saved {saved.DisplayName}.";
        });
    }

    /// <summary>Sets the typed password for an existing account.</summary>
    [RelayCommand]
    private async Task ResetPasswordAsync()
    {
        // Applies the same length and match rules as a new account; nothing is sent when they
        // fail.
        if (PasswordProblem() is { } problem)
        {
            Show(problem, null);
            return;
        }
        await RunAsync(async () =>
        {
            await Api.PostAsync<object?>($"api/users/{_selected!.Id}/password", new PasswordReset(NewPassword!));
            // The fields are cleared only after a successful reset.
            NewPassword = ConfirmPassword = null;
            return $"{_selected.DisplayName}'s password was reset.";
        });
    }

    /// <summary>
    /// Length is checked first: an 11-character password gets the length message even when both
    /// entries match.
    /// </summary>
    private string? PasswordProblem() =>
        (NewPassword?.Length ?? 0) < 12 ? "A password needs at least 12 characters."
        : NewPassword != ConfirmPassword ? "The two passwords differ."
        : null;

    /// <summary>
    /// A null result leaves the messages untouched; IsLoading covers the whole call.
    /// </summary>
    private async Task RunAsync(Func<Task<string?>> call)
    {
        IsLoading = true;
        try
        {
            var done = await call();
            if (done is not null) Show(null, done);
        }
        catch (ApiException e)
        {
            Show(e.Message, null);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Only one of the two messages shows at a time.</summary>
    private void Show(string? error, string? status)
    {
        ErrorMessage = error;
        StatusMessage = status;
    }
}
