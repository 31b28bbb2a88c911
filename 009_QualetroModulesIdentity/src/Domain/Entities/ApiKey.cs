using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class ApiKey : AuditableEntity
{
    private ApiKey() { }
}
