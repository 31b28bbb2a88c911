using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class CustomRole : AuditableEntity
{
    private CustomRole() { }
}
