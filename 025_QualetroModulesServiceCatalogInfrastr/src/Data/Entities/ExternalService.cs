using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;

/// <summary>
/// A system outside the organization's own specs (a payment provider, a mail API, ...) that specs
/// can depend on, shared across the organization; CatalogKey names its entry in the known
/// catalog (KnownExternalServices), if any.
/// </summary>
public class ExternalService : AuditableEntity
{
    public long OrganizationId { get; set; }
    public string CatalogKey { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? BaseUrl { get; set; }
    public string? LogoUrl { get; set; }
    public string? Description { get; set; }
    public string? DocsUrl { get; set; }
}
