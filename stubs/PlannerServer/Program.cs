// Stand-in for the Planner server: the REST API under /api that the Planner client calls, kept in
// memory and seeded at start from seed.json (or the file given as --Data). It does the real work:
// sign-in, rights, validation, issue keys, milestone counts and an event stream of changes.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Planner.Contracts;
using Planner.Contracts.Auth;
using Planner.Contracts.Common;

namespace PlannerServer;

public static class PlannerServerHost
{
    /// <summary>
    /// Configuration: --urls, --Data (the seed file), --ClientVersion and --ClientPackage (the
    /// client release it advertises and serves), --MinimumClientVersion (older clients cannot sign
    /// in); the seed file's values otherwise.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.TypeInfoResolverChain.Insert(0, OptionalJson.CreateOptions().TypeInfoResolver!));
        var app = builder.Build();
        var dataFile = app.Configuration["Data"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var store = new Store(JsonSerializer.Deserialize<Seed>(File.ReadAllText(dataFile), OptionalJson.CreateOptions())!);
        store.Seed.MinimumClientVersion = app.Configuration["MinimumClientVersion"] ?? store.Seed.MinimumClientVersion;
        var release = app.Configuration["ClientVersion"] ?? store.Seed.ClientVersion;
        var package = app.Configuration["ClientPackage"]
            ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile))!, store.Seed.ClientPackage);

        var api = app.MapGroup("/api");
        api.MapPost("/sign-in", (SignInRequest request) => store.Run(null, _ => store.SignIn(request)));
        api.MapGet("/client/latest", () => new ClientRelease(release));
        api.MapGet("/client/package", () => Results.File(Path.GetFullPath(package), "application/octet-stream", Path.GetFileName(package)));

        var secured = api.MapGroup("").AddEndpointFilter(async (context, next) =>
        {
            if (store.Caller(context.HttpContext) is null)
            {
                return Results.Json(new ApiError("Sign in first."), statusCode: 401);
            }
            return await next(context);
        });
        secured.MapGet("/events", (HttpContext c) => store.StreamEventsAsync(c, app.Lifetime.ApplicationStopping));
        secured.MapGet("/users", (HttpContext c) => store.Run(c, _ => Results.Ok(store.Users.Select(u => u.Summary))));
        secured.MapPost("/users", (HttpContext c, UserPatch body) => store.Run(c, me => store.SaveUser(me, null, body)));
        secured.MapPatch("/users/{id:int}", (HttpContext c, int id, UserPatch body) => store.Run(c, me => store.SaveUser(me, id, body)));
        secured.MapPost("/users/{id:int}/password", (HttpContext c, int id, PasswordReset body) => store.Run(c, me => store.ResetPassword(me, id, body)));
        secured.MapGet("/teams", (HttpContext c) => store.Run(c, me => Results.Ok(store.VisibleTeams(me))));
        secured.MapPost("/teams", (HttpContext c, TeamPatch body) => store.Run(c, me => store.SaveTeam(me, null, body)));
        secured.MapPatch("/teams/{id:int}", (HttpContext c, int id, TeamPatch body) => store.Run(c, me => store.SaveTeam(me, id, body)));
        secured.MapPost("/teams/{id:int}/archive", (HttpContext c, int id) => store.Run(c, me => store.SetArchived(me, id, true)));
        secured.MapPost("/teams/{id:int}/restore", (HttpContext c, int id) => store.Run(c, me => store.SetArchived(me, id, false)));
        secured.MapPut("/teams/{id:int}/members/{userId:int}", (HttpContext c, int id, int userId, MemberRole body) => store.Run(c, me => store.SetMember(me, id, userId, body.Role)));
        secured.MapDelete("/teams/{id:int}/members/{userId:int}", (HttpContext c, int id, int userId) => store.Run(c, me => store.SetMember(me, id, userId, null)));
        secured.MapGet("/projects", (HttpContext c) => store.Run(c, _ => Results.Ok(store.Projects.Select(store.ToDto))));
        secured.MapGet("/projects/{id:int}", (HttpContext c, int id) => store.Run(c, _ => Results.Ok(store.ToDto(store.Find(store.Projects, id, "project")))));
        secured.MapPost("/projects", (HttpContext c, ProjectPatch body) => store.Run(c, _ => store.SaveProject(null, body)));
        secured.MapPatch("/projects/{id:int}", (HttpContext c, int id, ProjectPatch body) => store.Run(c, _ => store.SaveProject(id, body)));
        secured.MapPost("/projects/{id:int}/milestones", (HttpContext c, int id, MilestonePatch body) => store.Run(c, _ => store.SaveMilestone(id, null, body)));
        secured.MapPatch("/milestones/{id:int}", (HttpContext c, int id, MilestonePatch body) => store.Run(c, _ => store.SaveMilestone(null, id, body)));
        secured.MapDelete("/milestones/{id:int}", (HttpContext c, int id) => store.Run(c, _ => store.DeleteMilestone(id)));
        secured.MapGet("/issues", (HttpContext c) => store.Run(c, me => Results.Ok(store.VisibleIssues(me))));
        secured.MapPost("/issues", (HttpContext c, NewIssue body) => store.Run(c, me => store.FileIssue(me, body)));
        return app;
    }
}

public sealed class Seed
{
    public string ClientVersion { get; set; } = "1.0.0";
    public string ClientPackage { get; set; } = "";
    public string MinimumClientVersion { get; set; } = "1.0.0";
    public string TokenSecret { get; set; } = "planner-stand-in";
    public List<User> Users { get; set; } = [];
    public List<Team> Teams { get; set; } = [];
    public List<Project> Projects { get; set; } = [];
    public List<Milestone> Milestones { get; set; } = [];
    public List<Issue> Issues { get; set; } = [];
}

public interface IEntity
{
    int Id { get; }
}

public sealed class User : IEntity
{
    public int Id { get; set; }
    public string DisplayName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Role { get; set; } = "member";
    public bool IsActive { get; set; } = true;
    public string? TimeZone { get; set; }
    public UserSummary Summary => new(Id, DisplayName, Email, Role, IsActive, TimeZone);
}

public sealed class Team : IEntity
{
    public int Id { get; set; }
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string Color { get; set; } = "#1677FF";
    public bool IsPrivate { get; set; }
    public bool IsArchived { get; set; }
    public Dictionary<int, string> Members { get; set; } = [];
}

public sealed class Project : IEntity
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Summary { get; set; }
    public string? Description { get; set; }
    public string Status { get; set; } = Statuses.Project[0];
    public string Health { get; set; } = Statuses.Health[0];
    public DateTime? StartDate { get; set; }
    public DateTime? TargetDate { get; set; }
    public int? LeadId { get; set; }
    public string Color { get; set; } = "#1677FF";
}

public sealed class Milestone : IEntity
{
    public int Id { get; set; }
    public int ProjectId { get; set; }
    public string Name { get; set; } = "";
    public DateTime? DueDate { get; set; }
    public string Status { get; set; } = Statuses.Milestone[0];
}

public sealed class Issue : IEntity
{
    public int Id { get; set; }
    public string Key { get; set; } = "";
    public int TeamId { get; set; }
    public int? ProjectId { get; set; }
    public int? MilestoneId { get; set; }
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string Status { get; set; } = Statuses.Issue[0];
    public int? AssigneeId { get; set; }
}

/// <summary>A refused call: its HTTP status and the message the client shows.</summary>
public sealed class Refusal(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed partial class Store(Seed seed)
{
    private readonly Lock _gate = new();
    private readonly List<Channel<ChangeEvent>> _listeners = [];

    public Seed Seed { get; } = seed;
    public List<User> Users => Seed.Users;
    public List<Team> Teams => Seed.Teams;
    public List<Project> Projects => Seed.Projects;

    [GeneratedRegex("^[A-Z0-9]{1,8}$")]
    private static partial Regex TeamKey();

    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColor();

    public User? Caller(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        lock (_gate)
        {
            return header.StartsWith("Bearer ") && int.TryParse(header[7..].Split('.')[0], out var id) && header[7..] == Token(id)
                ? Users.FirstOrDefault(u => u.Id == id && u.IsActive)
                : null;
        }
    }

    /// <summary>
    /// A token signed with the seed's secret, so that it still holds when the server is started
    /// again: the user's id and its HMAC.
    /// </summary>
    private string Token(int userId) =>
        $"{userId}.{Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Seed.TokenSecret), BitConverter.GetBytes(userId)))}";

    /// <summary>Runs one call under the store's lock; a Refusal becomes its status and message.</summary>
    public IResult Run(HttpContext? context, Func<User, IResult> call)
    {
        var me = context is null ? null! : Caller(context)!;
        lock (_gate)
        {
            try
            {
                return call(me);
            }
            catch (Refusal refusal)
            {
                return Results.Json(new ApiError(refusal.Message), statusCode: refusal.Status);
            }
        }
    }

    public T Find<T>(IEnumerable<T> items, int id, string what) where T : IEntity =>
        items.FirstOrDefault(i => i.Id == id) ?? throw new Refusal(404, $"No {what} {id}.");

    public IResult SignIn(SignInRequest request)
    {
        if (!Version.TryParse(request.ClientVersion, out var version) || version < Version.Parse(Seed.MinimumClientVersion))
        {
            throw new Refusal(426, $"This server needs Planner {Seed.MinimumClientVersion} or newer.");
        }
        var user = Users.FirstOrDefault(u => string.Equals(u.Email, request.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (user is null || user.Password != request.Password)
        {
            throw new Refusal(401, "Wrong email or password.");
        }
        if (!user.IsActive)
        {
            throw new Refusal(403, "This account is inactive. Ask an administrator to reactivate it.");
        }
        return Results.Ok(new SignInResponse(Token(user.Id), user.Summary));
    }

    private static bool IsOrgAdmin(User user) => user.Role is "owner" or "admin";

    private static bool CanSee(User user, Team team) =>
        !team.IsPrivate || IsOrgAdmin(user) || team.Members.ContainsKey(user.Id);

    private static void Administer(User user, Team team)
    {
        if (!IsOrgAdmin(user) && team.Members.GetValueOrDefault(user.Id) != "lead")
        {
            throw new Refusal(403, $"Only owners, admins and the team's leads can change {team.Name}.");
        }
    }

    private static string Required(string? value, string what) =>
        string.IsNullOrWhiteSpace(value) ? throw new Refusal(400, $"{what} is required.") : value.Trim();

    private static string OneOf(string value, string[] allowed, string what) =>
        allowed.Contains(value) ? value : throw new Refusal(400, $"{what} must be one of: {string.Join(", ", allowed)}.");

    private static string Color(string value) =>
        HexColor().IsMatch(value) ? value.ToUpperInvariant() : throw new Refusal(400, "A colour is written #RRGGBB.");

    private static int NextId<T>(IEnumerable<T> items) where T : IEntity => items.Select(i => i.Id).DefaultIfEmpty().Max() + 1;

    public IResult SaveUser(User me, int? id, UserPatch body)
    {
        if (!IsOrgAdmin(me))
        {
            throw new Refusal(403, "Only owners and admins manage users.");
        }
        var user = id is null ? new User { Id = NextId(Users) } : Find(Users, id.Value, "user");
        var role = OneOf(body.Role.Or(user.Role), Statuses.OrganisationRoles, "The role");
        if ((user.Role == "owner" || role == "owner") && role != user.Role && me.Role != "owner")
        {
            throw new Refusal(403, "Only an owner can change an owner's role.");
        }
        var isActive = body.IsActive.Or(user.IsActive);
        if (!isActive && user.IsActive && (role == "owner" || user.Id == me.Id))
        {
            throw new Refusal(400, "Owners and your own account cannot be deactivated.");
        }
        user.DisplayName = Required(body.DisplayName.Or(user.DisplayName), "A display name");
        if (id is null)
        {
            user.Email = Required(body.Email.Or(""), "An email address");
            if (Users.Any(u => string.Equals(u.Email, user.Email, StringComparison.OrdinalIgnoreCase)))
            {
                throw new Refusal(409, $"{user.Email} is already in use.");
            }
            user.Password = CheckPassword(body.Password.Or(""));
            Users.Add(user);
        }
        user.Role = role;
        user.IsActive = isActive;
        user.TimeZone = body.TimeZone.Or(user.TimeZone);
        Publish("user", user.Id);
        return Results.Ok(user.Summary);
    }

    private static string CheckPassword(string password) =>
        password.Length >= 12 ? password : throw new Refusal(400, "A password needs at least 12 characters.");

    public IResult ResetPassword(User me, int id, PasswordReset body)
    {
        if (!IsOrgAdmin(me))
        {
            throw new Refusal(403, "Only owners and admins reset passwords.");
        }
        Find(Users, id, "user").Password = CheckPassword(body.Password);
        Publish("user", id);
        return Results.NoContent();
    }

    public IEnumerable<TeamDto> VisibleTeams(User me) => Teams.Where(t => CanSee(me, t)).Select(ToDto).ToList();

    private TeamDto ToDto(Team team) => new(team.Id, team.Key, team.Name, team.Description, team.Color, team.IsPrivate,
        team.IsArchived,
        team.Members.Select(m => new TeamMember(Find(Users, m.Key, "user").Summary, m.Value)).ToList(),
        Seed.Issues.Where(i => i.TeamId == team.Id && i.ProjectId is not null).Select(i => i.ProjectId).Distinct().Count());

    public IResult SaveTeam(User me, int? id, TeamPatch body)
    {
        Team team;
        if (id is null)
        {
            if (!IsOrgAdmin(me))
            {
                throw new Refusal(403, "Only owners and admins create teams.");
            }
            var key = body.Key.Or("");
            if (!TeamKey().IsMatch(key))
            {
                throw new Refusal(400, "A team key is 1 to 8 characters, A–Z and 0–9.");
            }
            if (Teams.Any(t => t.Key == key))
            {
                throw new Refusal(409, $"Another team already has the key {key}.");
            }
            team = new Team { Id = NextId(Teams), Key = key, Members = { [me.Id] = "lead" } };
        }
        else
        {
            team = Find(Teams, id.Value, "team");
            Administer(me, team);
        }
        var color = Color(body.Color.Or(team.Color));
        team.Name = Required(body.Name.Or(team.Name), "A team name");
        team.Description = body.Description.Or(team.Description);
        team.Color = color;
        team.IsPrivate = body.IsPrivate.Or(team.IsPrivate);
        if (id is null) Teams.Add(team);
        Publish("team", team.Id);
        return Results.Ok(ToDto(team));
    }

    public IResult SetArchived(User me, int id, bool archived)
    {
        var team = Find(Teams, id, "team");
        Administer(me, team);
        team.IsArchived = archived;
        Publish("team", id);
        return Results.Ok(ToDto(team));
    }

    /// <summary>Adds a member or changes their role; a null role removes them.</summary>
    public IResult SetMember(User me, int id, int userId, string? role)
    {
        var team = Find(Teams, id, "team");
        Administer(me, team);
        var user = Find(Users, userId, "user");
        if (role is null)
        {
            team.Members.Remove(userId);
        }
        else
        {
            OneOf(role, Statuses.TeamRoles, "A team role");
            if (!user.IsActive && !team.Members.ContainsKey(userId))
            {
                throw new Refusal(400, $"{user.DisplayName}'s account is inactive.");
            }
            team.Members[userId] = role;
        }
        Publish("team", id);
        return Results.Ok(ToDto(team));
    }

    public ProjectDto ToDto(Project p) => new(p.Id, p.Name, p.Summary, p.Description, p.Status, p.Health, p.StartDate,
        p.TargetDate, p.LeadId, p.Color, Seed.Milestones.Where(m => m.ProjectId == p.Id).Select(ToDto).ToList());

    private MilestoneDto ToDto(Milestone m)
    {
        var issues = Seed.Issues.Where(i => i.MilestoneId == m.Id).ToList();
        return new(m.Id, m.ProjectId, m.Name, m.DueDate, m.Status, issues.Count, issues.Count(i => i.Status == Statuses.Done));
    }

    public IResult SaveProject(int? id, ProjectPatch body)
    {
        var project = id is null ? new Project { Id = NextId(Projects) } : Find(Projects, id.Value, "project");
        var leadId = body.LeadId.Or(project.LeadId);
        if (leadId is not null && Users.All(u => u.Id != leadId))
        {
            throw new Refusal(400, "The lead must be a known user.");
        }
        var status = OneOf(body.Status.Or(project.Status), Statuses.Project, "The status");
        var health = OneOf(body.Health.Or(project.Health), Statuses.Health, "The health");
        var color = Color(body.Color.Or(project.Color));
        project.Name = Required(body.Name.Or(project.Name), "A project name");
        project.Summary = body.Summary.Or(project.Summary);
        project.Description = body.Description.Or(project.Description);
        project.Status = status;
        project.Health = health;
        project.StartDate = body.StartDate.Or(project.StartDate);
        project.TargetDate = body.TargetDate.Or(project.TargetDate);
        project.LeadId = leadId;
        project.Color = color;
        if (id is null) Projects.Add(project);
        Publish("project", project.Id);
        return Results.Ok(ToDto(project));
    }

    public IResult SaveMilestone(int? projectId, int? id, MilestonePatch body)
    {
        var milestone = id is null
            ? new Milestone { Id = NextId(Seed.Milestones), ProjectId = Find(Projects, projectId!.Value, "project").Id }
            : Find(Seed.Milestones, id.Value, "milestone");
        var status = OneOf(body.Status.Or(milestone.Status), Statuses.Milestone, "The status");
        milestone.Name = Required(body.Name.Or(milestone.Name), "A milestone name");
        milestone.DueDate = body.DueDate.Or(milestone.DueDate);
        milestone.Status = status;
        if (id is null) Seed.Milestones.Add(milestone);
        Publish("milestone", milestone.Id);
        return Results.Ok(ToDto(milestone));
    }

    /// <summary>Its issues stay in the project, without a milestone.</summary>
    public IResult DeleteMilestone(int id)
    {
        Seed.Milestones.Remove(Find(Seed.Milestones, id, "milestone"));
        foreach (var issue in Seed.Issues.Where(i => i.MilestoneId == id)) issue.MilestoneId = null;
        Publish("milestone", id);
        return Results.NoContent();
    }

    public IEnumerable<IssueDto> VisibleIssues(User me) =>
        Seed.Issues.Where(i => CanSee(me, Find(Teams, i.TeamId, "team"))).Select(ToDto).ToList();

    private static IssueDto ToDto(Issue i) =>
        new(i.Id, i.Key, i.TeamId, i.ProjectId, i.MilestoneId, i.Title, i.Description, i.Status, i.AssigneeId);

    public IResult FileIssue(User me, NewIssue body)
    {
        var team = Teams.FirstOrDefault(t => t.Id == body.TeamId && CanSee(me, t)) ?? throw new Refusal(400, "Choose a team.");
        if (team.IsArchived)
        {
            throw new Refusal(400, $"{team.Name} is archived.");
        }
        if (body.ProjectId is { } projectId) Find(Projects, projectId, "project");
        if (body.MilestoneId is { } milestoneId && Find(Seed.Milestones, milestoneId, "milestone").ProjectId != body.ProjectId)
        {
            throw new Refusal(400, "The milestone belongs to another project.");
        }
        if (body.AssigneeId is { } assigneeId) Find(Users, assigneeId, "user");
        var number = Seed.Issues.Where(i => i.TeamId == team.Id).Select(i => int.Parse(i.Key[(i.Key.IndexOf('-') + 1)..])).DefaultIfEmpty().Max() + 1;
        var issue = new Issue
        {
            Id = NextId(Seed.Issues),
            Key = $"{team.Key}-{number}",
            TeamId = team.Id,
            ProjectId = body.ProjectId,
            MilestoneId = body.MilestoneId,
            Title = Required(body.Title, "A title"),
            Description = body.Description,
            Status = OneOf(body.Status, Statuses.Issue, "The status"),
            AssigneeId = body.AssigneeId
        };
        Seed.Issues.Add(issue);
        Publish("issue", issue.Id);
        return Results.Ok(ToDto(issue));
    }

    private void Publish(string kind, int id)
    {
        foreach (var listener in _listeners) listener.Writer.TryWrite(new ChangeEvent(kind, id));
    }

    /// <summary>
    /// Server-sent events: one "data:" line of JSON for each change, until the client leaves or the
    /// server stops.
    /// </summary>
    public async Task StreamEventsAsync(HttpContext context, CancellationToken stopping)
    {
        using var ends = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
        var channel = Channel.CreateUnbounded<ChangeEvent>();
        lock (_gate) _listeners.Add(channel);
        try
        {
            context.Response.ContentType = "text/event-stream";
            await context.Response.WriteAsync(": connected\n\n", ends.Token);
            await context.Response.Body.FlushAsync(ends.Token);
            await foreach (var change in channel.Reader.ReadAllAsync(ends.Token))
            {
                await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(change, OptionalJson.CreateOptions())}\n\n", ends.Token);
                await context.Response.Body.FlushAsync(ends.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // the client left
        }
        finally
        {
            lock (_gate) _listeners.Remove(channel);
        }
    }
}

public static class Program
{
    public static Task Main(string[] args) => PlannerServerHost.Build(args).RunAsync();
}
