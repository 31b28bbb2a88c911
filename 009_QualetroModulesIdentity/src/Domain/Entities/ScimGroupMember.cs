using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class ScimGroupMember : AuditableEntity
{
    private ScimGroupMember() { }
}
