using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class Organization : AuditableEntity
{
    private Organization() { }
}
