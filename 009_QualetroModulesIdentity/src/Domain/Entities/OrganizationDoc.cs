using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class OrganizationDoc : AuditableEntity
{
    private OrganizationDoc() { }
}
