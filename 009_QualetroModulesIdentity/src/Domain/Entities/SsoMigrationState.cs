using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class SsoMigrationState : AuditableEntity
{
    private SsoMigrationState() { }
}
