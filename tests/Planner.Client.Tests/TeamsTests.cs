/*
 * Exercises team administration through TeamsViewModel, which is opened from a signed-in
 * workspace, and through the compact teams panel shown in TeamsTrayView. Tests set view model
 * properties and run commands directly, then read the status, error and member lists back,
 * reloading where the server's copy matters. The view-based tests put a real view in a window and
 * answer its PopupConfirm prompts through Harness. This checks the confirmation wiring and the
 * mode gates the way a user would meet them.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using AtomUI.Desktop.Controls;
using Planner.Client.ViewModels;
using Planner.Client.Views;
using Xunit;

namespace Planner.Client.Tests;

public class TeamsTests
{
    /// <summary>
    /// The cast assumes the workspace command leaves a TeamsViewModel as the current page.
    /// </summary>
    private static async Task<TeamsViewModel> OpenTeamsAsync(WorkspaceViewModel workspace)
    {
        await workspace.ShowTeamsCommand.ExecuteAsync(null);
        return (TeamsViewModel)workspace.CurrentPage!;
    }

    [AvaloniaFact]
    public async Task A_new_team_has_its_creator_as_lead_and_keeps_members_and_roles()
    {
        await using var harness = await Harness.StartAsync();
        var teams = await OpenTeamsAsync(await harness.SignInAsync("ada@planner.local"));

        teams.BeginCreateCommand.Execute(null);
        Assert.Equal(("New team", "Create team"), (teams.DetailTitle, teams.SaveLabel));
        (teams.Key, teams.Name) = ("ENG2", "Platform");
        // The fifth swatch is picked here, and its value is what Color is expected to hold after
        // the save.
        teams.PickColorCommand.Execute(teams.Swatches[4]);
        await teams.SaveCommand.ExecuteAsync(null);

        Assert.Equal(("Team ENG2 created.", "Platform", "Lead · 1 member"), (teams.StatusMessage, teams.DetailTitle, teams.SelectedTeam!.MembershipLabel));
        Assert.Equal("#722ED1", teams.Color);
        foreach (var name in new[] { "Dan Member", "Eve Designer" })
        {
            teams.NewMember = teams.Addable.Single(u => u.DisplayName == name);
            await teams.AddMemberCommand.ExecuteAsync(null);
        }
        // RoleOptions[0] makes this member a lead, as the final ordered check shows, and the edit
        // marks the page dirty before the second save.
        teams.Members.Single(m => m.DisplayName == "Eve Designer").Role = teams.RoleOptions[0];
        Assert.True(teams.IsDirty);
        await teams.SaveCommand.ExecuteAsync(null);
        // Reloading shows that the members and roles came back from the server, not from the local
        // draft.
        await teams.LoadAsync();

        Assert.Equal(["Ada Owner:lead", "Dan Member:member", "Eve Designer:lead"],
            teams.Members.Select(m => $"{m.DisplayName}:{m.SelectedRole!.Role}").Order());
        // A user who was just added is no longer offered, and neither is the account the sign-in
        // tests show as inactive.
        Assert.DoesNotContain(teams.Addable, u => u.DisplayName is "Dan Member" or "Finn Former");
    }

    [AvaloniaFact]
    public async Task Bad_and_used_keys_are_refused()
    {
        await using var harness = await Harness.StartAsync();
        var teams = await OpenTeamsAsync(await harness.SignInAsync("ada@planner.local"));
        var refusals = new List<string?>();

        // Lower case and a ten-character key break the format rule, while ENG passes the format
        // but collides, which gives two format refusals and then a duplicate one.
        foreach (var key in new[] { "eng2", "TOOLONGKEY", "ENG" })
        {
            teams.BeginCreateCommand.Execute(null);
            (teams.Key, teams.Name) = (key, "Another");
            await teams.SaveCommand.ExecuteAsync(null);
            refusals.Add(teams.Error);
        }

        Assert.Equal(2, refusals.Count(r => r == "A team key is 1 to 8 characters, A–Z and 0–9."));
        Assert.Equal("Another team already has the key ENG.", refusals[2]);
        // There are still three teams afterwards, so none of the refused drafts was created.
        Assert.Equal(3, teams.Teams.Count);
    }

    [AvaloniaFact]
    public async Task A_member_who_leads_no_team_has_nothing_to_administer()
    {
        await using var harness = await Harness.StartAsync();
        var teams = await OpenTeamsAsync(await harness.SignInAsync("dan@planner.local"));

        Assert.False(teams.HasTeams);
        Assert.False(teams.CanCreate);
    }

    [AvaloniaFact]
    public async Task Archive_asks_first_in_the_view_and_restore_brings_it_back()
    {
        await using var harness = await Harness.StartAsync();
        var teams = await OpenTeamsAsync(await harness.SignInAsync("cleo@planner.local"));
        teams.SelectTeamCommand.Execute(teams.Teams[0]);
        var window = Harness.Show(new TeamsView { DataContext = teams });
        var archive = window.GetVisualDescendants().OfType<PopupConfirm>().Single(c => c.IsVisible);

        // Answering Keep must leave the team untouched; only the Archive answer starts the
        // asynchronous archive, so the test polls for it.
        Harness.Answer(archive, "Keep");
        Assert.False(teams.IsArchived);
        Harness.Answer(archive, "Archive");
        await Harness.Until(() => teams.IsArchived);
        Assert.True(teams.Teams[0].IsArchived && teams.CanRestore);

        await teams.RestoreCommand.ExecuteAsync(null);
        Assert.Equal((false, "Team restored."), (teams.IsArchived, teams.StatusMessage));
    }

    [AvaloniaFact]
    public async Task The_teams_panel_switches_teams_and_acts_on_the_selected_one_only_in_its_modes()
    {
        await using var harness = await Harness.StartAsync();
        var cleo = await harness.SignInAsync("cleo@planner.local");
        var panel = cleo.CreateTeams(true);
        var view = new TeamsTrayView { DataContext = panel };
        var window = Harness.Show(view);
        await panel.LoadAsync();
        var header = () => ((StackPanel)view.FindControl<ContentControl>("HeaderHost")!.Content!).Children.OfType<TextBlock>().First().Text;

        Assert.Equal(("Teams", "Engineering"), (view.FindControl<TextBlock>("TitleText")!.Text, header()));
        Assert.Equal(2, view.FindControl<Grid>("TeamGrid")!.Children.Count(c => ((Border)c).Child is not null));
        // Pressing Enter on ProjectRow moves the panel from the first team to the next one.
        view.FindControl<TextBlock>("ProjectRow")!.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Assert.Equal("Operations", header());
        // The test later expects a new issue for ENG, so this step returns to the first of the two
        // teams.
        panel.SelectNextTeamCommand.Execute(null);

        var dan = panel.SelectedTeam!.Members.Single(m => m.DisplayName == "Dan Member");
        dan.SelectedRole = panel.RoleOptions[0];
        Assert.False(dan.SaveRoleCommand.CanExecute(null));
        panel.ToggleEditModeCommand.Execute(null);
        await dan.SaveRoleCommand.ExecuteAsync(null);
        Assert.Contains(panel.SelectedTeam!.Members, m => m.DisplayName == "Dan Member" && m.SelectedRole!.Role == "lead");

        var confirms = () =>
        {
            // Layout is refreshed so that popups realised after a mode change are in the visual
            // tree before they are searched.
            window.UpdateLayout();
            return window.GetVisualDescendants().OfType<PopupConfirm>().Where(c => c.DataContext is TeamMemberRowViewModel { DisplayName: "Dan Member" });
        };
        Harness.Answer(confirms().First(), "Remove");
        // Delete mode is still off, so the fixed wait gives a removal that should not happen time
        // to show before the count is checked.
        await Task.Delay(200);
        Assert.Equal(3, panel.SelectedTeam!.Members.Count);
        panel.ToggleDeleteModeCommand.Execute(null);
        Harness.Answer(confirms().First(), "Remove");
        await Harness.Until(() => panel.SelectedTeam!.Members.Count == 2);

        panel.OpenCreateTaskCommand.Execute(null);
        Assert.Equal("ENG", Assert.IsType<NewIssueViewModel>(cleo.CurrentPage).Team!.Key);
    }
}
