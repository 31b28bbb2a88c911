using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// A translation of a specification's texts into one locale, kept as JSON; one row per
/// specification and locale, overwritten by a new translation.
/// </summary>
public class SpecificationTranslation : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public string Locale { get; private set; } = string.Empty;
    public string SourceLocale { get; private set; } = string.Empty;
    public string TranslatedContentJson { get; private set; } = "{}";
    public int ItemCount { get; private set; }
    public DateTime TranslatedAt { get; private set; }
    public long TranslatedByUserId { get; private set; }

    private SpecificationTranslation() { }

    public static SpecificationTranslation Create(
        long apiSpecificationId,
        string locale,
        string sourceLocale,
        string translatedContentJson,
        int itemCount,
        long userId,
        long organizationId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(locale);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceLocale);

        return new SpecificationTranslation
        {
            ApiSpecificationId = apiSpecificationId,
            Locale = locale,
            SourceLocale = sourceLocale,
            TranslatedContentJson = translatedContentJson,
            ItemCount = itemCount,
            TranslatedByUserId = userId,
            OrganizationId = organizationId,
            TranslatedAt = DateTime.UtcNow
        };
    }

    /// <summary>Replaces the content and stamps the new translation time and user.</summary>
    public void Update(string translatedContentJson, int itemCount, long userId)
    {
        TranslatedContentJson = translatedContentJson;
        ItemCount = itemCount;
        TranslatedByUserId = userId;
        TranslatedAt = DateTime.UtcNow;
    }
}
