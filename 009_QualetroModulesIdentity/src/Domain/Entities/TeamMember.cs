using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class TeamMember : AuditableEntity
{
    private TeamMember() { }
}
