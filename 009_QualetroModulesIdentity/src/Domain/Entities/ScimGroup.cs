using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class ScimGroup : AuditableEntity
{
    private ScimGroup() { }
}
