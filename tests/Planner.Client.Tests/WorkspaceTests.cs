/*
 * Checks what a signed-in workspace shows and how new issues travel between several clients that
 * share one harness. The expected keys and counts depend on the data the harness starts with. A
 * change made by one client is expected in another either through live updates or through an
 * explicit refresh.
 */
using Avalonia.Headless.XUnit;
using Planner.Client.ViewModels;
using Planner.Contracts;
using Xunit;

namespace Planner.Client.Tests;

public class WorkspaceTests
{
    [AvaloniaFact]
    public async Task My_issues_and_the_board_show_what_the_user_may_see()
    {
        await using var harness = await Harness.StartAsync();
        var dan = await harness.SignInAsync("dan@planner.local");

        var mine = Assert.IsType<MyIssuesPage>(dan.CurrentPage);
        dan.SelectProjectCommand.Execute(dan.Projects[0]);
        var board = Assert.IsType<BoardPage>(dan.CurrentPage);

        Assert.Equal(["ENG-2", "ENG-4"], mine.Issues.Select(i => i.Key));
        Assert.Equal(Statuses.Issue, board.Columns.Select(c => c.Status));
        // Board keys are gathered from all columns and sorted, because the column split decides
        // their order.
        Assert.Equal(["DES-1", "ENG-1", "ENG-2", "ENG-3"], board.Columns.SelectMany(c => c.Issues).Select(i => i.Key).Order());
        Assert.DoesNotContain(dan.Issues, i => i.Key.StartsWith("OPS"));
        Assert.Equal("4 issues · Dan Member", dan.StatusText);
    }

    [AvaloniaFact]
    public async Task A_new_issue_takes_its_teams_next_key_and_reaches_a_second_client()
    {
        await using var harness = await Harness.StartAsync();
        var ada = await harness.SignInAsync("ada@planner.local");
        var cleo = await harness.SignInAsync("cleo@planner.local");
        // Waiting for the second client's live connection first keeps the pushed issue from being
        // missed.
        await Harness.Until(() => cleo.ConnectionText == "Live updates");

        ada.NewIssueCommand.Execute(null);
        var editor = Assert.IsType<NewIssueViewModel>(ada.CurrentPage);
        editor.Title = "Dark mode";
        editor.Team = editor.Teams.First(t => t.Key == "ENG");
        await editor.CreateCommand.ExecuteAsync(null);

        var mine = Assert.IsType<MyIssuesPage>(ada.CurrentPage);
        // ENG-1 to ENG-4 already appear on the board in the first test, so the new issue takes
        // ENG-5.
        Assert.Contains(mine.Issues, i => i.Key == "ENG-5" && i.Title == "Dark mode");
        await Harness.Until(() => cleo.Issues.Any(i => i.Key == "ENG-5"));
    }

    [AvaloniaFact]
    public async Task A_new_issue_without_title_or_team_is_refused_and_nothing_is_sent()
    {
        await using var harness = await Harness.StartAsync();
        var ada = await harness.SignInAsync("ada@planner.local");
        ada.NewIssueCommand.Execute(null);
        var editor = (NewIssueViewModel)ada.CurrentPage!;

        // The title is checked before the team, so the empty form reports the missing title, and
        // once a title is set the missing team is reported.
        await editor.CreateCommand.ExecuteAsync(null);
        var noTitle = editor.ErrorMessage;
        editor.Title = "Something";
        await editor.CreateCommand.ExecuteAsync(null);

        Assert.Equal("An issue needs a title.", noTitle);
        Assert.Equal("Choose the team the issue belongs to.", editor.ErrorMessage);
        await ada.LoadAsync();
        // After a fresh load the count is still 7, so neither refused attempt reached the server.
        Assert.Equal(7, ada.Issues.Count);
    }

    [AvaloniaFact]
    public async Task Refresh_reloads_and_project_settings_needs_a_current_project()
    {
        await using var harness = await Harness.StartAsync();
        var ada = await harness.SignInAsync("ada@planner.local");
        var ben = await harness.SignInAsync("ben@planner.local");
        // The workspace is disposed before the other account creates an issue, and DES-2 is then
        // expected only after RefreshCommand runs.
        ada.Dispose();
        ben.NewIssueFor(3);
        ((NewIssueViewModel)ben.CurrentPage!).Title = "Logo";
        await ((NewIssueViewModel)ben.CurrentPage!).CreateCommand.ExecuteAsync(null);

        // With no project selected yet, the settings command cannot run.
        Assert.False(ada.ProjectSettingsCommand.CanExecute(null));
        await ada.RefreshCommand.ExecuteAsync(null);
        ada.SelectProjectCommand.Execute(ada.Projects[0]);
        await ada.ProjectSettingsCommand.ExecuteAsync(null);

        Assert.Contains(ada.Issues, i => i.Key == "DES-2");
        Assert.Equal("Planner 2.0", Assert.IsType<ProjectEditorViewModel>(ada.CurrentPage).Name);
    }
}
