using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class UserDashboardPreferences : AuditableEntity
{
    private UserDashboardPreferences() { }
}
