/*
 * Tests the user directory page reached from a workspace: search, creating an account and
 * following it through sign-in, deactivation and password reset, refusal of bad input, and the
 * limits an admin meets. Forms are filled by setting UsersViewModel properties and running
 * SaveCommand. Results are then read from StatusMessage, ErrorMessage, the count text and further
 * sign-ins through the harness.
 */
using Avalonia.Headless.XUnit;
using Planner.Client.ViewModels;
using Xunit;

namespace Planner.Client.Tests;

public class UsersTests
{
    private static async Task<UsersViewModel> OpenUsersAsync(WorkspaceViewModel workspace)
    {
        await workspace.ShowUsersCommand.ExecuteAsync(null);
        return (UsersViewModel)workspace.CurrentPage!;
    }

    /// <summary>
    /// Selection goes through FilteredUsers, so any search text left set would hide users from it.
    /// </summary>
    private static void Select(UsersViewModel users, string name) =>
        users.SelectUserCommand.Execute(users.FilteredUsers.Single(u => u.DisplayName == name));

    [AvaloniaFact]
    public async Task Search_narrows_the_directory_by_name_or_email_ignoring_case()
    {
        await using var harness = await Harness.StartAsync();
        var users = await OpenUsersAsync(await harness.SignInAsync("ada@planner.local"));
        var all = users.UserCountText;

        // Upper-case input still matches one user, which shows the search ignores case, and the
        // count text switches to its "n of total" form.
        users.SearchText = "EVE";

        Assert.Equal(("6 users", "1 of 6 users"), (all, users.UserCountText));
        Assert.Equal("Eve Designer", Assert.Single(users.FilteredUsers).DisplayName);
    }

    [AvaloniaFact]
    public async Task A_new_account_signs_in_sees_its_team_then_deactivation_and_reset_apply()
    {
        await using var harness = await Harness.StartAsync();
        var users = await OpenUsersAsync(await harness.SignInAsync("ada@planner.local"));

        users.NewUserCommand.Execute(null);
        (users.EditDisplayName, users.EditEmail, users.EditTimeZone) = ("Gus New", "gus@planner.local", "Europe/Paris");
        users.NewPassword = users.ConfirmPassword = "twelve-chars";
        // The member role in the private team is what lets the new account see that team's issue
        // once it signs in.
        users.TeamRows.Single(r => r.TeamName == "Operations (private)").SelectedRole = "member";
        await users.SaveCommand.ExecuteAsync(null);

        Assert.Equal(("Saved Gus New.", "Works in the team"), (users.StatusMessage, users.TeamRows[1].EffectiveAccess));
        var gus = (await harness.StartClientAsync("gus@planner.local", "twelve-chars")).Workspace!;
        Assert.Contains(gus.Issues, i => i.Key == "OPS-1");

        // Deactivation is saved through the same SaveCommand as other edits, and the next sign-in
        // with the same password is then refused as inactive.
        users.EditIsActive = false;
        await users.SaveCommand.ExecuteAsync(null);
        var refused = await harness.StartClientAsync("gus@planner.local", "twelve-chars");
        Assert.Contains("inactive", refused.Login!.UpdateVersion);

        // The account is made active again first, so that the reset password can be proven by a
        // successful sign-in.
        users.EditIsActive = true;
        await users.SaveCommand.ExecuteAsync(null);
        users.NewPassword = users.ConfirmPassword = "another-twelve";
        await users.ResetPasswordCommand.ExecuteAsync(null);
        Assert.Equal("Gus New's password was reset.", users.StatusMessage);
        Assert.NotNull((await harness.StartClientAsync("gus@planner.local", "another-twelve")).Workspace);
    }

    [AvaloniaFact]
    public async Task Short_or_mismatched_passwords_an_empty_name_and_a_used_email_are_refused()
    {
        await using var harness = await Harness.StartAsync();
        var users = await OpenUsersAsync(await harness.SignInAsync("ada@planner.local"));
        var refusals = new List<string?>();
        async Task Try(string name, string email, string password, string confirm)
        {
            users.NewUserCommand.Execute(null);
            (users.EditDisplayName, users.EditEmail, users.NewPassword, users.ConfirmPassword) = (name, email, password, confirm);
            await users.SaveCommand.ExecuteAsync(null);
            refusals.Add(users.ErrorMessage);
        }

        await Try("Gus", "gus@planner.local", "short", "short");
        await Try("Gus", "gus@planner.local", "twelve-chars", "twelve-charz");
        await Try(" ", "gus@planner.local", "twelve-chars", "twelve-chars");
        // Each attempt breaks exactly one rule, so each gives its own message. "twelve-chars" has
        // 12 characters and passes the length rule. The upper-case email still collides with an
        // existing one, so email comparison ignores case.
        await Try("Gus", "DAN@planner.local", "twelve-chars", "twelve-chars");

        Assert.Equal(["A password needs at least 12 characters.", "The two passwords differ.",
            "A user needs a display name and an email address.", "DAN@planner.local is already in use."], refusals);
        // The count stays at 6, so no refused draft was created.
        Assert.Equal("6 users", users.UserCountText);
    }

    [AvaloniaFact]
    public async Task An_admin_cannot_change_an_owners_role_nor_deactivate_themselves()
    {
        await using var harness = await Harness.StartAsync();
        var users = await OpenUsersAsync(await harness.SignInAsync("ben@planner.local"));

        Select(users, "Ada Owner");
        var owner = (users.CanEditOrganisationRole, users.CanEditActive);
        users.EditOrganisationRole = "member";
        // The save is tried even though the role field reports it cannot be edited, and the
        // refusal shows the rule is also enforced on save.
        await users.SaveCommand.ExecuteAsync(null);
        var refused = users.ErrorMessage;
        Select(users, "Ben Admin");

        Assert.Equal((false, false), owner);
        Assert.Equal("Only an owner can change an owner's role.", refused);
        // On their own account an admin may change the organisation role but not the active flag.
        Assert.Equal((true, false), (users.CanEditOrganisationRole, users.CanEditActive));
    }
}
