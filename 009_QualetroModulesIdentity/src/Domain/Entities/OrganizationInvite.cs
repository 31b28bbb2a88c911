using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class OrganizationInvite : AuditableEntity
{
    private OrganizationInvite() { }
}
