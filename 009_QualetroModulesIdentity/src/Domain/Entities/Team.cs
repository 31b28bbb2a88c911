using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// A named group of an organization's users that is given access to projects through
/// <see cref="TeamProject"/> links.
/// </summary>
public class Team : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }

    public ICollection<TeamMember> Members { get; private set; } = new List<TeamMember>();
    public ICollection<TeamProject> Projects { get; private set; } = new List<TeamProject>();

    private Team() { }

    public static Team Create(long organizationId, string name, string? description)
    {
        return new Team
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Description = description,
        };
    }

    public void Update(string name, string? description)
    {
        Name = name.Trim();
        Description = description;
    }
}
