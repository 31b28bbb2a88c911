using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class Team : AuditableEntity
{
    private Team() { }
}
