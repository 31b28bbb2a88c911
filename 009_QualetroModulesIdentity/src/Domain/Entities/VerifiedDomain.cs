using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class VerifiedDomain : AuditableEntity
{
    private VerifiedDomain() { }
}
