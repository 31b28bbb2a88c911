/*
 * Reads stored translations of an API specification as read-only DTOs, either one for a given
 * locale or all for a specification. Both queries run untracked and build the DTO inside the
 * query, so only the mapped columns are fetched.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using MediatR;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Contracts;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule
    : IApiDesignModule,
      IApiDesignLookup,
      IApiDesignSpecMetadata,
      IApiDesignContracts,
      IApiDesignGovernance,
      IApiDesignAiContext,
      IApiDesignAuthoring
{
    /// <summary>
    /// Returns null when no translation matches; the locale must equal the stored value, with no
    /// fallback to the source locale.
    /// </summary>
    public async Task<SpecTranslationDto?> GetSpecTranslationAsync(
        long specId,
        string locale,
        CancellationToken cancellationToken)
    {
        // No ordering is applied, so if several rows share a specification and locale, which one
        // comes back is not fixed.
        return await _dbContext.SpecificationTranslations
            .AsNoTracking()
            .Where(t => t.ApiSpecificationId == specId && t.Locale == locale)
            .Select(t => new SpecTranslationDto(
                t.PublicId,
                t.ApiSpecificationId,
                t.Locale,
                t.SourceLocale,
                t.TranslatedContentJson,
                t.ItemCount,
                t.TranslatedAt))
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Returns an empty list, not null, when the specification has no translations.
    /// </summary>
    public async Task<IReadOnlyList<SpecTranslationDto>> GetSpecTranslationsAsync(
        long specId,
        CancellationToken cancellationToken)
    {
        // Rows come back in no defined order, so callers needing a stable order must sort.
        return await _dbContext.SpecificationTranslations
            .AsNoTracking()
            .Where(t => t.ApiSpecificationId == specId)
            .Select(t => new SpecTranslationDto(
                t.PublicId,
                t.ApiSpecificationId,
                t.Locale,
                t.SourceLocale,
                t.TranslatedContentJson,
                t.ItemCount,
                t.TranslatedAt))
            .ToListAsync(cancellationToken);
    }

}
