/*
 * Backs the team settings page and the compact teams panel: it lists the teams the signed-in user
 * administers, edits one team's fields, changes members' roles, adds and removes members, and
 * archives or restores teams. TeamsViewModel loads teams and people from the API and wraps each
 * team in a TeamListRow. Each TeamListRow holds TeamMemberRowViewModel rows, which call back into
 * the owner for the API, the signed-in user, the role options and a reload after each change.
 * Selecting a team copies its fields into the editable properties while _filling is set, so the
 * copy does not mark the form dirty, and then raises the derived properties. With forPanel set,
 * archived teams are hidden and some team is always selected; edit mode and delete mode gate
 * saving a member's role and removing a member.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Media;
using AtomUI.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Planner.Client.Services;
using Planner.Client.UI.Backgrounds;
using Planner.Contracts;
using Planner.Contracts.Auth;
using Planner.Contracts.Common;

namespace Planner.Client.ViewModels;

/// <summary>
/// Role is the value sent to the server in MemberRole; Label is the text shown in the role box.
/// </summary>
public sealed record TeamRoleOption(string Role, string Label);

/// <summary>A team the signed-in user administers, with its members.</summary>
public partial class TeamListRow : ObservableObject
{
    /// <summary>
    /// Set only by TeamsViewModel.Select, so at most one row in the list is flagged.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Rows are built once per load; LoadAsync makes new rows rather than updating these in place.
    /// </summary>
    public TeamListRow(TeamsViewModel owner, TeamDto team)
    {
        Team = team;
        Members = team.Members.Select(m => new TeamMemberRowViewModel(owner, team, m)).ToList();
        // The signed-in user's role in this team, falling back to their organisation role when
        // they are not a member, as an owner or admin who administers every team may not be.
        var mine = team.Members.FirstOrDefault(m => m.User.Id == owner.Me.Id)?.Role ?? owner.Me.Role;
        // Upper-cases the first letter of the role: "lead" with 4 members gives "Lead · 4
        // members", and "owner" with 1 member gives "Owner · 1 member". The role string must not
        // be empty.
        MembershipLabel = $"{char.ToUpper(mine[0])}{mine[1..]} · {Members.Count} {(Members.Count == 1 ? "member" : "members")}";
    }

    public TeamDto Team { get; }

    public string Name => Team.Name;

    public string Key => Team.Key;

    public string Color => Team.Color;

    public bool IsArchived => Team.IsArchived;

    public int ProjectCount => Team.ProjectCount;

    public IReadOnlyList<TeamMemberRowViewModel> Members { get; }

    /// <summary>Your place in the team, such as "Lead · 4 members".</summary>
    public string MembershipLabel { get; }
}

/// <summary>One member of a team, as the settings page and the teams panel show it.</summary>
public partial class TeamMemberRowViewModel : ObservableObject
{
    /// <summary>
    /// Gives access to the shared API, the signed-in user, the role options and the reload after a
    /// save or removal.
    /// </summary>
    private readonly TeamsViewModel _owner;
    private readonly TeamDto _team;
    /// <summary>
    /// The role as the server last had it; IsRoleChanged compares SelectedRole against it.
    /// </summary>
    private TeamRoleOption? _savedRole;

    /// <summary>
    /// A change re-raises IsRoleChanged and Role and re-queries SaveRoleCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsRoleChanged), nameof(Role))]
    [NotifyCanExecuteChangedFor(nameof(SaveRoleCommand))]
    private TeamRoleOption? _selectedRole;

    /// <summary>
    /// The message from the last failed save or removal of this member.
    /// </summary>
    [ObservableProperty]
    private string? _roleError;

    public TeamMemberRowViewModel(TeamsViewModel owner, TeamDto team, TeamMember member)
    {
        _owner = owner;
        _team = team;
        User = member.User;
        // Both start on the same option, so a new row is unchanged; a role missing from
        // RoleOptions leaves both null.
        _savedRole = _selectedRole = owner.RoleOptions.FirstOrDefault(o => o.Role == member.Role);
    }

    public UserSummary User { get; set; }

    /// <summary>The row's person box lists only the row's own person.</summary>
    public IReadOnlyList<UserSummary> People => [User];

    /// <summary>
    /// Alias of SelectedRole; SelectedRole raises its change notification.
    /// </summary>
    public TeamRoleOption? Role
    {
        get => SelectedRole;
        set => SelectedRole = value;
    }

    public Geometry ActionIcon => UiIcons.AddCircle;

    /// <summary>
    /// First letter of at most two words: "Ada Lovelace" gives "AL", one word gives one letter, and
    /// an empty name gives "".
    /// </summary>
    public string Initials => string.Concat(DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => w[0]));

    public string DisplayName => User.DisplayName;

    public string Email => User.Email;

    public IReadOnlyList<TeamRoleOption> RoleOptions => _owner.RoleOptions;

    public bool IsCurrentUser => User.Id == _owner.Me.Id;

    /// <summary>
    /// TeamRoleOption is a record, so this compares Role and Label by value.
    /// </summary>
    public bool IsRoleChanged => SelectedRole != _savedRole;

    /// <summary>A row's box pushes null when the view lets go of it; that is no edit.</summary>
    partial void OnSelectedRoleChanged(TeamRoleOption? value) => _owner.IsDirty |= value is not null && IsRoleChanged;

    /// <summary>Saves the changed role; in the teams panel only while edit mode is on.</summary>
    [RelayCommand(CanExecute = nameof(CanSaveRole))]
    private async Task SaveRoleAsync()
    {
        // Reloads only after a successful save so the list matches the server; after a failure
        // RoleError stays on screen.
        if (await SaveAsync()) await _owner.LoadAsync();
    }

    /// <summary>
    /// IsEditMode lives on the owner and this row does not observe it, so ToggleEditMode re-queries
    /// every row's command.
    /// </summary>
    private bool CanSaveRole() => IsRoleChanged && _owner.IsEditMode;

    /// <summary>
    /// Shared by the row's own command and the owner's SaveAsync loop; it reports failure as false,
    /// and each caller decides what to do next.
    /// </summary>
    internal async Task<bool> SaveAsync()
    {
        try
        {
            await _owner.Api.PutAsync<TeamDto>($"api/teams/{_team.Id}/members/{User.Id}", new MemberRole(SelectedRole!.Role));
            // After a successful PUT the saved role becomes the new baseline, so IsRoleChanged
            // turns false.
            _savedRole = SelectedRole;
            RoleError = null;
            // _savedRole is a plain field, so IsRoleChanged has to be raised by hand here.
            OnPropertyChanged(nameof(IsRoleChanged));
            return true;
        }
        catch (ApiException e)
        {
            // Also copied to the owner's MembershipError so the team-level message shows it.
            RoleError = _owner.MembershipError = e.Message;
            return false;
        }
    }

    /// <summary>
    /// On success the reload rebuilds every row, this one included; on failure the error appears
    /// only on this row.
    /// </summary>
    internal async Task RemoveAsync()
    {
        try
        {
            await _owner.Api.DeleteAsync($"api/teams/{_team.Id}/members/{User.Id}");
            await _owner.LoadAsync();
        }
        catch (ApiException e)
        {
            RoleError = e.Message;
        }
    }
}

/// <summary>
/// Behind the team settings page and the compact teams panel: the teams the signed-in user
/// administers, and the one selected.
/// </summary>
public partial class TeamsViewModel : ObservableObject
{
    /// <summary>
    /// Changes to these properties mark the form dirty in OnPropertyChanged.
    /// </summary>
    private static readonly string[] Edits = [nameof(Key), nameof(Name), nameof(Description), nameof(Color), nameof(IsPrivate)];

    /// <summary>
    /// Computed properties that raise no notifications of their own; Select and BeginCreate raise
    /// them all once the fields are set.
    /// </summary>
    private static readonly string[] Derived =
    [
        nameof(HasSelection), nameof(HasSelectedTeam), nameof(IsExisting), nameof(IsArchived), nameof(CanArchive),
        nameof(CanRestore), nameof(DetailTitle), nameof(SaveLabel), nameof(Members), nameof(HasMembers),
        nameof(HasAddableMembers), nameof(HasTeams), nameof(HasMultipleTeams)
    ];

    private readonly WorkspaceViewModel _workspace;
    /// <summary>
    /// Set for the compact panel: LoadAsync then drops archived teams and falls back to the first
    /// team when the selection is gone.
    /// </summary>
    private readonly bool _forPanel;
    /// <summary>
    /// All users from the last load; Select fills Addable from it.
    /// </summary>
    private List<UserSummary> _people = [];
    /// <summary>
    /// True while Select or BeginCreate copies values into the fields, so those writes do not set
    /// IsDirty.
    /// </summary>
    private bool _filling;

    [ObservableProperty] private TeamListRow? _selectedTeam;
    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private string? _key;
    [ObservableProperty] private string? _name;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private string? _color;
    [ObservableProperty] private bool _isPrivate;
    [ObservableProperty] private UserSummary? _newMember;
    [ObservableProperty] private TeamRoleOption? _newMemberRole;
    [ObservableProperty] private string? _membershipError;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isSwitchingTeam;
    [ObservableProperty] private bool _isRefreshingTeams;
    [ObservableProperty] private bool _isCreatingTask;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EditModeVariant), nameof(EditModeColorType))]
    private bool _isEditMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeleteModeVariant), nameof(DeleteModeColorType))]
    private bool _isDeleteMode;

    /// <summary>
    /// Call LoadAsync afterwards; until then Teams is empty and nothing is selected.
    /// </summary>
    public TeamsViewModel(WorkspaceViewModel workspace, bool forPanel)
    {
        _workspace = workspace;
        _forPanel = forPanel;
    }

    /// <summary>Raised when the selection or the teams change, so the panel redraws.</summary>
    public event EventHandler? SelectedTeamChanged;

    /// <summary>Raised by CloseCommand; the panel's window closes.</summary>
    public event EventHandler? CloseRequested;

    internal PlannerApi Api => _workspace.Api;

    public UserSummary Me => _workspace.Me;

    public ObservableCollection<TeamListRow> Teams { get; } = [];

    /// <summary>
    /// Index 1 ("member") is the default role for a new member in Select and AddMemberAsync.
    /// </summary>
    public IReadOnlyList<TeamRoleOption> RoleOptions { get; } = [new("lead", "Lead"), new("member", "Member")];

    public IReadOnlyList<ColorSwatchViewModel> Swatches { get; } = ColorSwatchViewModel.Palette();

    /// <summary>Active people not yet in the selected team.</summary>
    public ObservableCollection<UserSummary> Addable { get; } = [];

    public IReadOnlyList<TeamMemberRowViewModel> Members => SelectedTeam?.Members ?? [];

    public bool HasMembers => Members.Count > 0;

    public bool HasAddableMembers => Addable.Count > 0;

    public bool HasTeams => Teams.Count > 0;

    public bool HasMultipleTeams => Teams.Count > 1;

    /// <summary>
    /// Also true while a new team is being created, when there is no SelectedTeam.
    /// </summary>
    public bool HasSelection => IsNew || SelectedTeam is not null;

    public bool HasSelectedTeam => SelectedTeam is not null;

    public bool IsExisting => !IsNew && SelectedTeam is not null;

    /// <summary>
    /// The null-forgiving operator holds because IsExisting has already checked SelectedTeam.
    /// </summary>
    public bool IsArchived => IsExisting && SelectedTeam!.IsArchived;

    public bool CanArchive => IsExisting && !IsArchived;

    public bool CanRestore => IsArchived;

    /// <summary>
    /// Owners and admins may also administer every team; see Administers.
    /// </summary>
    public bool CanCreate => Me.Role is "owner" or "admin";

    public string DetailTitle => IsNew ? "New team" : SelectedTeam?.Name ?? "";

    public string SaveLabel => IsNew ? "Create team" : "Save changes";

    public Geometry AddMemberIcon => UiIcons.AddCircle;

    public Geometry SaveIcon => UiIcons.Save;

    public Geometry RemoveIcon => UiIcons.DeleteLine;

    public ButtonVariant EditModeVariant => IsEditMode ? ButtonVariant.Outlined : ButtonVariant.Filled;

    public ButtonColorType EditModeColorType => IsEditMode ? ButtonColorType.Primary : ButtonColorType.Tertiary;

    public ButtonVariant DeleteModeVariant => IsDeleteMode ? ButtonVariant.Outlined : ButtonVariant.Filled;

    public ButtonColorType DeleteModeColorType => IsDeleteMode ? ButtonColorType.Error : ButtonColorType.Tertiary;

    public string SwitchTeamTooltip => UiLanguageService.Current.Get("tray.switchTeam");

    public string ReloadTeamsTooltip => UiLanguageService.Current.Get("tray.reload");

    public string CloseTooltip => UiLanguageService.Current.Get("tray.close");

    public string CreateTaskTooltip => UiLanguageService.Current.Get("tray.createTask");

    public string ToggleEditModeTooltip => UiLanguageService.Current.Get("tray.editMode");

    public string ToggleDeleteModeTooltip => UiLanguageService.Current.Get("tray.deleteMode");

    /// <summary>
    /// Every property notification passes through here. IsDirty is not in Edits, so setting it does
    /// not recurse.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_filling && Edits.Contains(e.PropertyName)) IsDirty = true;
    }

    /// <summary>
    /// Keeps the highlighted swatch in step with Color, including when Select copies a team's
    /// color.
    /// </summary>
    partial void OnColorChanged(string? value) => ColorSwatchViewModel.Follow(Swatches, value);

    /// <summary>Loads the teams the signed-in user administers; the selection stays where it was.</summary>
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // Both requests complete before Teams is touched, so a failed request leaves the old
            // list in place.
            var teams = await Api.GetAsync<List<TeamDto>>("api/teams");
            _people = await Api.GetAsync<List<UserSummary>>("api/users");
            // The rows are about to be rebuilt, so the selection is remembered by id, not by row.
            var selected = SelectedTeam?.Team.Id;
            Teams.Clear();
            // The panel also drops archived teams: of two teams the user leads, one archived, only
            // one is listed there.
            foreach (var team in teams.Where(t => Administers(t) && !(_forPanel && t.IsArchived)))
            {
                Teams.Add(new TeamListRow(this, team));
            }
            // While a new team is being created, the form is left alone. Otherwise the same team
            // is selected again, which also reloads its fields and discards unsaved edits. If it
            // has gone, the panel takes the first team and the page selects nothing.
            if (!IsNew) Select(Teams.FirstOrDefault(t => t.Team.Id == selected) ?? (_forPanel ? Teams.FirstOrDefault() : null));
        }
        catch (ApiException e)
        {
            // A load failure goes to Error; IsLoading still clears in finally.
            Show(e.Message, null);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Owners and admins administer every team; anyone else only the teams where they are a lead.
    /// </summary>
    private bool Administers(TeamDto team) =>
        CanCreate || team.Members.Any(m => m.User.Id == Me.Id && m.Role == "lead");

    /// <summary>
    /// Order matters: _filling goes up before the fields are copied, IsDirty is cleared after them,
    /// and the derived properties are raised only when every field is in place.
    /// </summary>
    private void Select(TeamListRow? row)
    {
        _filling = true;
        IsNew = false;
        foreach (var team in Teams) team.IsSelected = team == row;
        SelectedTeam = row;
        Key = row?.Key;
        Name = row?.Name;
        Description = row?.Team.Description;
        Color = row?.Color;
        IsPrivate = row?.Team.IsPrivate ?? false;
        Addable.Clear();
        // With no row, the null-conditional comparison is false for every person, so Addable stays
        // empty.
        foreach (var person in _people.Where(p => p.IsActive && row?.Members.All(m => m.User.Id != p.Id) == true)) Addable.Add(person);
        NewMember = null;
        NewMemberRole = RoleOptions[1];
        MembershipError = null;
        IsDirty = false;
        _filling = false;
        // Raised after _filling is cleared, so these notifications cannot mark the form dirty.
        foreach (var name in Derived) OnPropertyChanged(name);
        SelectedTeamChanged?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void SelectTeam(TeamListRow row)
    {
        // Selecting a team also clears any earlier error or status message.
        Select(row);
        Show(null, null);
    }

    [RelayCommand]
    private void BeginCreate()
    {
        // Select(null) clears the form first; its derived notifications ran with IsNew false, so
        // they are raised again below.
        Select(null);
        _filling = true;
        IsNew = true;
        // The first palette colour is the default; setting it while _filling is true keeps the new
        // form clean.
        Color = Swatches[0].Hex;
        _filling = false;
        foreach (var name in Derived) OnPropertyChanged(name);
        Show(null, null);
    }

    /// <summary>
    /// Not done under _filling, so picking a colour marks the form dirty.
    /// </summary>
    [RelayCommand]
    private void PickColor(ColorSwatchViewModel swatch) => Color = swatch.Hex;

    /// <summary>
    /// Creates the team (its creator becomes its first lead) or saves what changed, with the member
    /// roles changed in the rows. The server checks the key and the name.
    /// </summary>
    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Captured before IsNew is cleared below, so the returned message still knows this was a
        // create.
        var created = IsNew;
        TeamDto saved;
        if (created)
        {
            // A create sends every field, with null text sent as "" and the key trimmed.
            saved = await Api.PostAsync<TeamDto>("api/teams", new TeamPatch
            {
                Key = Optional<string>.From(Key?.Trim() ?? ""),
                Name = Optional<string>.From(Name ?? ""),
                Description = Optional<string?>.From(Description),
                Color = Optional<string>.From(Color ?? ""),
                IsPrivate = Optional<bool>.From(IsPrivate)
            });
        }
        else
        {
            var team = SelectedTeam!.Team;
            // An update sends only the fields that differ from the loaded team; the key is never
            // part of an update.
            var patch = new TeamPatch();
            if (Name != team.Name) patch.Name = Optional<string>.From(Name ?? "");
            if (Description != team.Description) patch.Description = Optional<string?>.From(Description);
            if (Color != team.Color) patch.Color = Optional<string>.From(Color ?? "");
            if (IsPrivate != team.IsPrivate) patch.IsPrivate = Optional<bool>.From(IsPrivate);
            saved = await Api.PatchAsync<TeamDto>($"api/teams/{team.Id}", patch);
            // Member roles are saved after the team patch, one row at a time.
            foreach (var row in Members.Where(m => m.IsRoleChanged))
            {
                // The first failing row stops the loop and its message reaches RunAsync. The team
                // patch and any earlier rows are already saved.
                if (!await row.SaveAsync()) throw new ApiException(row.RoleError!);
            }
        }
        IsNew = false;
        // A new team has no row yet, so a temporary row carries its id, and LoadAsync then selects
        // the real row by that id.
        SelectedTeam = Teams.FirstOrDefault(t => t.Team.Id == saved.Id) ?? new TeamListRow(this, saved);
        await LoadAsync();
        return created ? $"Team {saved.Key} created." : "Changes saved.";
    });

    /// <summary>
    /// Not a command: the caller decides when to archive.
    /// </summary>
    public Task ArchiveSelectedAsync() => SetArchivedAsync("archive", "Team archived.");

    [RelayCommand]
    private Task RestoreAsync() => SetArchivedAsync("restore", "Team restored.");

    /// <summary>
    /// action is the last path segment, "archive" or "restore"; the reload then moves the team into
    /// or out of the panel's list.
    /// </summary>
    private Task SetArchivedAsync(string action, string done) => RunAsync(async () =>
    {
        await Api.PostAsync<TeamDto>($"api/teams/{SelectedTeam!.Team.Id}/{action}", new { });
        await LoadAsync();
        return done;
    });

    [RelayCommand]
    private async Task AddMemberAsync()
    {
        // Nothing is sent until a person is chosen; the message shows beside the member list.
        if (NewMember is null)
        {
            MembershipError = "Choose someone to add.";
            return;
        }
        IsBusy = true;
        try
        {
            // With no role chosen, the member is added as "member".
            await Api.PutAsync<TeamDto>($"api/teams/{SelectedTeam!.Team.Id}/members/{NewMember.Id}",
                new MemberRole((NewMemberRole ?? RoleOptions[1]).Role));
            // The reload rebuilds Addable, so the added person leaves the box.
            await LoadAsync();
        }
        catch (ApiException e)
        {
            MembershipError = e.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Removes a member; in the teams panel only while delete mode is on.</summary>
    public async Task RemoveMemberAsync(TeamMemberRowViewModel row)
    {
        // Outside delete mode this does nothing and reports nothing.
        if (IsDeleteMode) await row.RemoveAsync();
    }

    [RelayCommand]
    private async Task SelectNextTeamAsync()
    {
        if (Teams.Count == 0) return;
        IsSwitchingTeam = true;
        // Wraps around: with 3 teams, index 2 goes to 0. IndexOf gives -1 when nothing is
        // selected, so the first team is taken.
        Select(Teams[(Teams.IndexOf(SelectedTeam!) + 1) % Teams.Count]);
        // Yields once so the UI can observe IsSwitchingTeam as true before it is cleared.
        await Task.Yield();
        IsSwitchingTeam = false;
    }

    [RelayCommand]
    private async Task RefreshTeamsAsync()
    {
        IsRefreshingTeams = true;
        // LoadAsync handles ApiException itself, so the flag is cleared after a failed load too.
        await LoadAsync();
        IsRefreshingTeams = false;
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Opens the workspace's new-issue editor with the selected team chosen.</summary>
    [RelayCommand]
    private void OpenCreateTask()
    {
        IsCreatingTask = true;
        // The flag is raised and cleared around a synchronous call, with no await between them.
        _workspace.NewIssueFor(SelectedTeam?.Team.Id);
        IsCreatingTask = false;
    }

    [RelayCommand]
    private void ToggleEditMode()
    {
        IsEditMode = !IsEditMode;
        // Each row's CanSaveRole reads IsEditMode, which the rows do not observe, so their
        // commands are re-queried here.
        foreach (var row in Teams.SelectMany(t => t.Members)) row.SaveRoleCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ToggleDeleteMode() => IsDeleteMode = !IsDeleteMode;

    /// <summary>
    /// Shared by save, archive and restore: the call returns its success message, an ApiException
    /// becomes the error, and IsBusy is true for the duration.
    /// </summary>
    private async Task RunAsync(Func<Task<string>> call)
    {
        IsBusy = true;
        try
        {
            var done = await call();
            Show(null, done);
        }
        catch (ApiException e)
        {
            Show(e.Message, null);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Only one of the two messages shows at a time.</summary>
    private void Show(string? error, string? status)
    {
        Error = error;
        StatusMessage = status;
    }
}
