using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class ScimGroupRoleMapping : AuditableEntity
{
    private ScimGroupRoleMapping() { }
}
