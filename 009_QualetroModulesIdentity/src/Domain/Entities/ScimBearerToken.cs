using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class ScimBearerToken : AuditableEntity
{
    private ScimBearerToken() { }
}
