using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class ApiKeyScope : AuditableEntity
{
    private ApiKeyScope() { }
}
