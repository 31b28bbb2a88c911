using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Identity.Domain.Entities;

public class RegionRedirectLog : AuditableEntity
{
    private RegionRedirectLog() { }
}
