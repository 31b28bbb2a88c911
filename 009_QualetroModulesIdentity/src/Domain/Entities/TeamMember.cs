using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>A user's membership of a team.</summary>
public class TeamMember : AuditableEntity
{
    public long TeamId { get; private set; }
    public long UserId { get; private set; }

    public Team Team { get; private set; } = null!;
    public User User { get; private set; } = null!;

    private TeamMember() { }

    /// <summary>
    /// Links the team and user by id only; the navigation properties are not set here.
    /// </summary>
    public static TeamMember Create(long teamId, long userId)
    {
        return new TeamMember { TeamId = teamId, UserId = userId };
    }
}
