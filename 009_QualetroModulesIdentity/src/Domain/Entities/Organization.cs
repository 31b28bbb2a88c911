using Qualetro.Modules.Identity.Domain.Enums;
using Qualetro.Modules.Identity.Domain.ValueObjects;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Regions;
using Qualetro.Shared.Text;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// A tenant. Its Slug names it in URLs and is unique among the organizations that are not deleted;
/// a deleted organization keeps its row and gives its slug up through
/// <see cref="ReleaseSlugForReuse"/>.
/// </summary>
public class Organization : AuditableEntity, ISoftDeletable
{
    public string Name { get; private set; } = null!;
    public string Slug { get; private set; } = null!;
    public string? Description { get; private set; }
    public string? LogoUrl { get; private set; }
    public UsageType UsageType { get; private set; }

    /// <summary>Region of the deployment whose database holds the organization.</summary>
    public RegionCode Region { get; private set; }

    /// <summary>
    /// The organization's default API versioning strategy as JSON; null until one is set.
    /// </summary>
    public string? DefaultVersioningStrategyJson { get; private set; }

    public string? UtmSource { get; private set; }
    public string? UtmMedium { get; private set; }
    public string? UtmCampaign { get; private set; }
    public string? UtmTerm { get; private set; }
    public string? UtmContent { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    public ICollection<OrganizationMember> Members { get; private set; } = new List<OrganizationMember>();

    private Organization() { }

    /// <summary>
    /// Creates an organization whose slug is generated from the name ("org" when nothing usable is
    /// left of it); the caller resolves collisions.
    /// </summary>
    public static Organization Create(
        string name,
        string? description,
        UsageType usageType,
        RegionCode region,
        UtmAttribution? utm = null)
        => CreateWithSlug(name, SlugGenerator.Generate(name, "org"), description, usageType, region, utm);

    public static Organization CreateWithSlug(
        string name,
        string slug,
        string? description,
        UsageType usageType,
        RegionCode region,
        UtmAttribution? utm = null)
    {
        return new Organization
        {
            Name = name.Trim(),
            Slug = slug,
            Description = description,
            UsageType = usageType,
            Region = region,
            UtmSource = utm?.Source,
            UtmMedium = utm?.Medium,
            UtmCampaign = utm?.Campaign,
            UtmTerm = utm?.Term,
            UtmContent = utm?.Content,
        };
    }

    public void SetUsageType(UsageType usageType) => UsageType = usageType;

    /// <summary>Renames the organization; the slug is kept.</summary>
    public void Update(string name, string? description)
    {
        Name = name.Trim();
        Description = description;
    }

    /// <summary>Sets or, with null, clears the logo.</summary>
    public void UpdateLogo(string? logoUrl) => LogoUrl = logoUrl;

    public void SetDefaultVersioningStrategy(string? strategyJson) => DefaultVersioningStrategyJson = strategyJson;

    public void Delete(long? userId = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = userId;
    }

    /// <summary>
    /// Renames the slug of a deleted organization to one no live organization can want, so a new
    /// organization can take the old slug.
    /// </summary>
    public void ReleaseSlugForReuse()
    {
        if (!IsDeleted)
        {
            throw new InvalidOperationException("Only a deleted organization can release its slug.");
        }

        Slug = $"{Slug}-deleted-{PublicId:N}";
    }
}
