/*
 * End-to-end tests of the project editor, run against a harness-started server with a signed-in
 * client. Each test drives the editor through its view model commands. It then reloads the
 * workspace or reopens the editor to check that what the server kept matches what was entered. The
 * last test also shows the real view in a headless window so that it can answer the delete
 * confirmation.
 */
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using AtomUI.Desktop.Controls;
using Planner.Client.ViewModels;
using Planner.Client.Views;
using Xunit;

namespace Planner.Client.Tests;

public class ProjectEditorTests
{
    [AvaloniaFact]
    public async Task A_new_project_is_created_then_edited_with_its_milestones()
    {
        await using var harness = await Harness.StartAsync();
        var ada = await harness.SignInAsync("ada@planner.local");
        await ada.NewProjectCommand.ExecuteAsync(null);
        var editor = Assert.IsType<ProjectEditorViewModel>(ada.CurrentPage);

        editor.Name = "Apollo";
        // Index 1 is the option named At risk, as the reopened editor shows below.
        editor.SelectedHealth = editor.HealthOptions[1];
        editor.TargetDate = new DateTime(2027, 5, 1);
        editor.SelectedLead = editor.LeadOptions.Single(l => l.Name == "Cleo Lead");
        // Picking the third swatch sets the hex to #FAAD14 and marks Gold. Typing #13c2c2 in lower
        // case still marks Cyan. #123456 matches no swatch, so none stays selected, and that
        // custom value is the one saved.
        editor.SelectColorCommand.Execute(editor.ColorSwatches[2]);
        var picked = (editor.ColorHex, editor.ColorSwatches.Single(s => s.IsSelected).Name);
        editor.ColorHex = "#13c2c2";
        var typed = editor.ColorSwatches.Single(s => s.IsSelected).Name;
        editor.ColorHex = "#123456";
        Assert.Equal(("#FAAD14", "Gold", "Cyan"), (picked.ColorHex, picked.Name, typed));
        Assert.DoesNotContain(editor.ColorSwatches, s => s.IsSelected);
        Assert.True(editor.IsDirty);
        await editor.SaveCommand.ExecuteAsync(null);

        // A successful save turns the new project into an existing one: the button reads Save
        // changes and nothing is left unsaved.
        Assert.Equal((true, "Save changes", "Project created.", false), (editor.IsExisting, editor.SaveLabel, editor.StatusMessage, editor.IsDirty));
        editor.NewMilestoneName = "Launch";
        await editor.AddMilestoneCommand.ExecuteAsync(null);
        editor.Milestones[0].Name = "Liftoff";
        Assert.True(editor.Milestones[0].IsDirty);
        await editor.Milestones[0].SaveCommand.ExecuteAsync(null);
        editor.CloseCommand.Execute(null);
        Assert.IsType<MyIssuesPage>(ada.CurrentPage);

        ada.SelectProjectCommand.Execute(ada.Projects.Single(p => p.Name == "Apollo"));
        await ada.ProjectSettingsCommand.ExecuteAsync(null);
        var reopened = (ProjectEditorViewModel)ada.CurrentPage!;
        Assert.Equal(("At risk", "Cleo Lead", "#123456", new DateTime(2027, 5, 1)),
            (reopened.SelectedHealth!.Name, reopened.SelectedLead!.Name, reopened.ColorHex, reopened.TargetDate));
        // The text is 0/0 because no issue has been filed under the new milestone. IsDirty is
        // false because the rename was saved before closing.
        Assert.Equal(("Liftoff", "0/0", false), (reopened.Milestones[0].Name, reopened.Milestones[0].ProgressText, reopened.Milestones[0].IsDirty));
    }

    [AvaloniaFact]
    public async Task Saving_without_a_name_or_with_a_bad_colour_is_refused()
    {
        await using var harness = await Harness.StartAsync();
        var ada = await harness.SignInAsync("ada@planner.local");
        await ada.NewProjectCommand.ExecuteAsync(null);
        var editor = (ProjectEditorViewModel)ada.CurrentPage!;

        // The first save has no name. The second has a name but a colour that is not #RRGGBB. Both
        // must be refused.
        await editor.SaveCommand.ExecuteAsync(null);
        var noName = editor.ErrorMessage;
        editor.Name = "Apollo";
        editor.ColorHex = "blue";
        await editor.SaveCommand.ExecuteAsync(null);

        Assert.Equal("A project needs a name.", noName);
        Assert.StartsWith("Type the colour as #RRGGBB", editor.ErrorMessage);
        Assert.Null(editor.StatusMessage);
        Assert.False(editor.IsExisting);
        await ada.LoadAsync();
        // Exactly one project is still listed, so neither refused save added one.
        Assert.Single(ada.Projects);
    }

    [AvaloniaFact]
    public async Task Deleting_a_milestone_asks_first_and_keeps_its_issues_in_the_project()
    {
        await using var harness = await Harness.StartAsync();
        var ada = await harness.SignInAsync("ada@planner.local");
        ada.SelectProjectCommand.Execute(ada.Projects[0]);
        await ada.ProjectSettingsCommand.ExecuteAsync(null);
        var editor = (ProjectEditorViewModel)ada.CurrentPage!;
        Assert.Equal(["1/2", "0/1"], editor.Milestones.Select(m => m.ProgressText));
        var window = Harness.Show(new ProjectEditorView { DataContext = editor });
        var confirm = window.GetVisualDescendants().OfType<PopupConfirm>().First();

        // Keep must leave both milestones. The Delete answer is checked by polling, because the
        // removal is not in place as soon as Answer returns.
        Harness.Answer(confirm, "Keep");
        Assert.Equal(2, editor.Milestones.Count);
        Harness.Answer(confirm, "Delete");

        await Harness.Until(() => editor.Milestones.Count == 1);
        await ada.LoadAsync();
        // ENG-1 and ENG-2 stay in project 1 but no longer have a milestone.
        Assert.All(ada.Issues.Where(i => i.Key is "ENG-1" or "ENG-2"), i => Assert.Equal((1, null), (i.ProjectId, i.MilestoneId)));
    }
}
