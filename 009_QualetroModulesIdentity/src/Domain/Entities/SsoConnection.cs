using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class SsoConnection : AuditableEntity
{
    private SsoConnection() { }
}
