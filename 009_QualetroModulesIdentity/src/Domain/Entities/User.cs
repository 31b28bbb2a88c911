using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class User : AuditableEntity
{
    private User() { }
}
