using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class OrganizationMember : AuditableEntity
{
    private OrganizationMember() { }
}
