using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class TeamProject : AuditableEntity
{
    private TeamProject() { }
}
