using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Planner.Client.Services;
using Planner.Client.UI.Backgrounds;
using Planner.Contracts;
using Planner.Contracts.Common;

namespace Planner.Client.ViewModels;

public sealed record ProjectStatusOption(string Name, string Color);

public sealed record ProjectHealthOption(string Name, string Color);

public sealed record LeadOption(int? Id, string Name);

public sealed record MilestoneStatusOption(string Name);

/// <summary>One preset colour; IsSelected while the typed hex is this one.</summary>
public partial class ColorSwatchViewModel(string name, string hex) : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public string Name { get; } = name;

    public string Hex { get; } = hex;

    public IBrush Brush { get; } = new ImmutableSolidColorBrush(Color.Parse(hex));

    public static List<ColorSwatchViewModel> Palette() =>
    [
        new("Blue", "#1677FF"), new("Green", "#52C41A"), new("Gold", "#FAAD14"), new("Red", "#F5222D"),
        new("Purple", "#722ED1"), new("Cyan", "#13C2C2"), new("Magenta", "#EB2F96"), new("Grey", "#8C8C8C")
    ];

    /// <summary>Selects the swatch whose hex is typed, none for any other.</summary>
    public static void Follow(IEnumerable<ColorSwatchViewModel> swatches, string? hex)
    {
        foreach (var swatch in swatches) swatch.IsSelected = string.Equals(swatch.Hex, hex?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsHex(string? hex) => hex is not null && Regex.IsMatch(hex.Trim(), "^#[0-9A-Fa-f]{6}$");
}

/// <summary>Creates a project, or edits one and its milestones.</summary>
public partial class ProjectEditorViewModel : ObservableObject
{
    private static readonly string[] Edits =
    [
        nameof(Name), nameof(Summary), nameof(Description), nameof(SelectedStatus), nameof(SelectedHealth),
        nameof(StartDate), nameof(TargetDate), nameof(SelectedLead), nameof(ColorHex)
    ];

    private readonly WorkspaceViewModel _workspace;
    private ProjectDto? _project;
    private bool _filling;

    [ObservableProperty] private string? _name;
    [ObservableProperty] private string? _summary;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private ProjectStatusOption? _selectedStatus;
    [ObservableProperty] private ProjectHealthOption? _selectedHealth;
    [ObservableProperty] private DateTime? _startDate;
    [ObservableProperty] private DateTime? _targetDate;
    [ObservableProperty] private LeadOption? _selectedLead;
    [ObservableProperty] private string? _colorHex;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _newMilestoneName;
    [ObservableProperty] private DateTime? _newMilestoneTargetDate;
    [ObservableProperty] private MilestoneStatusOption? _newMilestoneStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SaveLabel))]
    private bool _isExisting;

    public ProjectEditorViewModel(WorkspaceViewModel workspace, int? projectId)
    {
        _workspace = workspace;
        ProjectId = projectId;
        LeadOptions = [new LeadOption(null, "No lead"), .. workspace.Users.Where(u => u.IsActive).Select(u => new LeadOption(u.Id, u.DisplayName))];
        Milestones.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMilestones));
        Fill(null);
    }

    public int? ProjectId { get; private set; }

    public IReadOnlyList<ProjectStatusOption> StatusOptions { get; } =
        Statuses.Project.Zip(["#8C8C8C", "#1677FF", "#FAAD14", "#52C41A", "#F5222D"], (n, c) => new ProjectStatusOption(n, c)).ToList();

    public IReadOnlyList<ProjectHealthOption> HealthOptions { get; } =
        Statuses.Health.Zip(["#52C41A", "#FAAD14", "#F5222D"], (n, c) => new ProjectHealthOption(n, c)).ToList();

    public IReadOnlyList<LeadOption> LeadOptions { get; }

    public IReadOnlyList<ColorSwatchViewModel> ColorSwatches { get; } = ColorSwatchViewModel.Palette();

    public IReadOnlyList<MilestoneStatusOption> MilestoneStatusOptions { get; } =
        Statuses.Milestone.Select(s => new MilestoneStatusOption(s)).ToList();

    public ObservableCollection<MilestoneRowViewModel> Milestones { get; } = [];

    public bool HasMilestones => Milestones.Count > 0;

    public string SaveLabel => IsExisting ? "Save changes" : "Create project";

    public Geometry AddIcon => UiIcons.AddCircle;

    public Geometry SaveIcon => UiIcons.Save;

    public Geometry DeleteIcon => UiIcons.DeleteLine;

    internal PlannerApi Api => _workspace.Api;

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_filling && Edits.Contains(e.PropertyName)) IsDirty = true;
    }

    partial void OnColorHexChanged(string? value) => ColorSwatchViewModel.Follow(ColorSwatches, value);

    [RelayCommand]
    private void SelectColor(ColorSwatchViewModel swatch) => ColorHex = swatch.Hex;

    /// <summary>Loads the project being edited; a new one starts from the defaults.</summary>
    public async Task LoadAsync()
    {
        if (ProjectId is not { } id) return;
        IsLoading = true;
        try
        {
            Fill(await Api.GetAsync<ProjectDto>($"api/projects/{id}"));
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

    private void Fill(ProjectDto? project)
    {
        _filling = true;
        _project = project;
        IsExisting = project is not null;
        Name = project?.Name;
        Summary = project?.Summary;
        Description = project?.Description;
        SelectedStatus = StatusOptions.FirstOrDefault(o => o.Name == project?.Status) ?? StatusOptions[0];
        SelectedHealth = HealthOptions.FirstOrDefault(o => o.Name == project?.Health) ?? HealthOptions[0];
        StartDate = project?.StartDate;
        TargetDate = project?.TargetDate;
        SelectedLead = LeadOptions.FirstOrDefault(o => o.Id == project?.LeadId) ?? LeadOptions[0];
        ColorHex = project?.Color ?? ColorSwatches[0].Hex;
        NewMilestoneStatus ??= MilestoneStatusOptions[0];
        Milestones.Clear();
        foreach (var milestone in project?.Milestones ?? []) Milestones.Add(new MilestoneRowViewModel(this, milestone));
        IsDirty = false;
        _filling = false;
    }

    /// <summary>Creates the project, or sends only what changed.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            Show("A project needs a name.", null);
            return;
        }
        if (!ColorSwatchViewModel.IsHex(ColorHex))
        {
            Show("Type the colour as #RRGGBB, or pick a swatch.", null);
            return;
        }
        var patch = new ProjectPatch();
        var p = _project;
        if (Name.Trim() != p?.Name) patch.Name = Optional<string>.From(Name.Trim());
        if (Summary != p?.Summary) patch.Summary = Optional<string?>.From(Summary);
        if (Description != p?.Description) patch.Description = Optional<string?>.From(Description);
        if (SelectedStatus!.Name != p?.Status) patch.Status = Optional<string>.From(SelectedStatus.Name);
        if (SelectedHealth!.Name != p?.Health) patch.Health = Optional<string>.From(SelectedHealth.Name);
        if (StartDate != p?.StartDate) patch.StartDate = Optional<DateTime?>.From(StartDate);
        if (TargetDate != p?.TargetDate) patch.TargetDate = Optional<DateTime?>.From(TargetDate);
        if (SelectedLead?.Id != p?.LeadId || p is null) patch.LeadId = Optional<int?>.From(SelectedLead?.Id);
        if (ColorHex!.Trim() != p?.Color) patch.Color = Optional<string>.From(ColorHex.Trim().ToUpperInvariant());
        IsSaving = true;
        try
        {
            var saved = p is null
                ? await Api.PostAsync<ProjectDto>("api/projects", patch)
                : await Api.PatchAsync<ProjectDto>($"api/projects/{p.Id}", patch);
            ProjectId = saved.Id;
            Fill(saved);
            Show(null, p is null ? "Project created." : "Changes saved.");
            await _workspace.LoadAsync();
        }
        catch (ApiException e)
        {
            Show(e.Message, null);
        }
        finally
        {
            IsSaving = false;
        }
    }

    [RelayCommand]
    private void Close() => _workspace.GoBack();

    [RelayCommand]
    private async Task AddMilestoneAsync()
    {
        if (string.IsNullOrWhiteSpace(NewMilestoneName))
        {
            Show("A milestone needs a name.", null);
            return;
        }
        try
        {
            var milestone = await Api.PostAsync<MilestoneDto>($"api/projects/{ProjectId}/milestones", new MilestonePatch
            {
                Name = Optional<string>.From(NewMilestoneName.Trim()),
                DueDate = Optional<DateTime?>.From(NewMilestoneTargetDate),
                Status = Optional<string>.From((NewMilestoneStatus ?? MilestoneStatusOptions[0]).Name)
            });
            Milestones.Add(new MilestoneRowViewModel(this, milestone));
            NewMilestoneName = null;
            NewMilestoneTargetDate = null;
            Show(null, $"Milestone {milestone.Name} added.");
        }
        catch (ApiException e)
        {
            Show(e.Message, null);
        }
    }

    /// <summary>Only one of the two messages shows at a time.</summary>
    private void Show(string? error, string? status)
    {
        ErrorMessage = error;
        StatusMessage = status;
    }
}

/// <summary>One milestone row of the project editor.</summary>
public partial class MilestoneRowViewModel : ObservableObject
{
    private readonly ProjectEditorViewModel _editor;
    private MilestoneDto _milestone;

    [ObservableProperty] private string? _name;
    [ObservableProperty] private DateTime? _dueDate;
    [ObservableProperty] private MilestoneStatusOption? _selectedStatus;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;

    public MilestoneRowViewModel(ProjectEditorViewModel editor, MilestoneDto milestone)
    {
        _editor = editor;
        _milestone = milestone;
        _name = milestone.Name;
        _dueDate = milestone.DueDate;
        _selectedStatus = StatusOptions.FirstOrDefault(o => o.Name == milestone.Status);
    }

    public IReadOnlyList<MilestoneStatusOption> StatusOptions => _editor.MilestoneStatusOptions;

    /// <summary>Completed issues of those filed into the milestone, as the server counts them.</summary>
    public string ProgressText => $"{_milestone.DoneCount}/{_milestone.IssueCount}";

    partial void OnNameChanged(string? value) => IsDirty = true;

    partial void OnDueDateChanged(DateTime? value) => IsDirty = true;

    partial void OnSelectedStatusChanged(MilestoneStatusOption? value) => IsDirty = true;

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        var patch = new MilestonePatch();
        if (Name != _milestone.Name) patch.Name = Optional<string>.From(Name ?? "");
        if (DueDate != _milestone.DueDate) patch.DueDate = Optional<DateTime?>.From(DueDate);
        if (SelectedStatus is { } status && status.Name != _milestone.Status) patch.Status = Optional<string>.From(status.Name);
        _milestone = await _editor.Api.PatchAsync<MilestoneDto>($"api/milestones/{_milestone.Id}", patch);
        OnPropertyChanged(nameof(ProgressText));
        IsDirty = false;
    });

    /// <summary>Its issues stay in the project without a milestone.</summary>
    [RelayCommand]
    private Task DeleteAsync() => RunAsync(async () =>
    {
        await _editor.Api.DeleteAsync($"api/milestones/{_milestone.Id}");
        _editor.Milestones.Remove(this);
    });

    private async Task RunAsync(Func<Task> call)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            await call();
        }
        catch (ApiException e)
        {
            ErrorMessage = e.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
