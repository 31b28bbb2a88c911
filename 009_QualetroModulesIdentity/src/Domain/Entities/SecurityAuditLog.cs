using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class SecurityAuditLog : AuditableEntity
{
    private SecurityAuditLog() { }
}
