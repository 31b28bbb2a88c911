using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// A team's access to one project (a Projects-module id), at the level of <see cref="Role"/>.
/// </summary>
public class TeamProject : AuditableEntity
{
    public long TeamId { get; private set; }
    public long ProjectId { get; private set; }
    public TeamProjectRole Role { get; private set; }

    public Team Team { get; private set; } = null!;

    private TeamProject() { }

    public static TeamProject Create(long teamId, long projectId, TeamProjectRole role)
    {
        return new TeamProject { TeamId = teamId, ProjectId = projectId, Role = role };
    }

    public void ChangeRole(TeamProjectRole role) => Role = role;
}
