using Planner.Contracts.Auth;
using Planner.Contracts.Common;

namespace Planner.Contracts.Auth {
  public sealed record UserSummary(int Id, string DisplayName, string Email, string Role, bool IsActive, string? TimeZone);

  public sealed record SignInRequest(string Email, string Password, string ClientVersion);

  public sealed record SignInResponse(string Token, UserSummary User);
}

namespace Planner.Contracts {
  // the names both sides accept; Done is the issue status a milestone counts as completed
  public static class Statuses {
    public const string Done = "Done";
    public static readonly string[] Issue = ["Backlog", "Todo", "In progress", Done];
    public static readonly string[] Project = ["Planned", "In progress", "Paused", "Completed", "Cancelled"];
    public static readonly string[] Health = ["On track", "At risk", "Off track"];
    public static readonly string[] Milestone = ["Planned", "In progress", Done];
    public static readonly string[] OrganisationRoles = ["owner", "admin", "member"];
    public static readonly string[] TeamRoles = ["lead", "member"];
  }

  // what the server says when it refuses a call
  public sealed record ApiError(string Message);

  // a change any client made: the kind of thing ("issue", "team", …) and its id
  public sealed record ChangeEvent(string Kind, int Id);

  public sealed record ClientRelease(string Version);

  // creates (every field the server needs set) or updates (only the set fields) an account
  public sealed class UserPatch {
    public Optional<string> DisplayName { get; set; }
    public Optional<string> Email { get; set; }
    public Optional<string?> TimeZone { get; set; }
    public Optional<string> Role { get; set; }
    public Optional<bool> IsActive { get; set; }
    public Optional<string> Password { get; set; }
  }

  public sealed record PasswordReset(string Password);

  public sealed record TeamMember(UserSummary User, string Role);

  public sealed record MemberRole(string Role);

  public sealed record TeamDto(int Id, string Key, string Name, string? Description, string Color, bool IsPrivate,
    bool IsArchived, List<TeamMember> Members, int ProjectCount);

  // Key is read only when the team is created
  public sealed class TeamPatch {
    public Optional<string> Key { get; set; }
    public Optional<string> Name { get; set; }
    public Optional<string?> Description { get; set; }
    public Optional<string> Color { get; set; }
    public Optional<bool> IsPrivate { get; set; }
  }

  // IssueCount and DoneCount are worked out by the server from the issues filed into it
  public sealed record MilestoneDto(int Id, int ProjectId, string Name, DateTime? DueDate, string Status,
    int IssueCount, int DoneCount);

  public sealed class MilestonePatch {
    public Optional<string> Name { get; set; }
    public Optional<DateTime?> DueDate { get; set; }
    public Optional<string> Status { get; set; }
  }

  public sealed record ProjectDto(int Id, string Name, string? Summary, string? Description, string Status,
    string Health, DateTime? StartDate, DateTime? TargetDate, int? LeadId, string Color, List<MilestoneDto> Milestones);

  public sealed class ProjectPatch {
    public Optional<string> Name { get; set; }
    public Optional<string?> Summary { get; set; }
    public Optional<string?> Description { get; set; }
    public Optional<string> Status { get; set; }
    public Optional<string> Health { get; set; }
    public Optional<DateTime?> StartDate { get; set; }
    public Optional<DateTime?> TargetDate { get; set; }
    public Optional<int?> LeadId { get; set; }
    public Optional<string> Color { get; set; }
  }

  public sealed record IssueDto(int Id, string Key, int TeamId, int? ProjectId, int? MilestoneId, string Title,
    string? Description, string Status, int? AssigneeId);

  public sealed record NewIssue(int TeamId, int? ProjectId, int? MilestoneId, string Title, string? Description,
    string Status, int? AssigneeId);
}
