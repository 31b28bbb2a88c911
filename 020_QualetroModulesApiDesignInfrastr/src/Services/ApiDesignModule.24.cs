using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using MediatR;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Contracts.Enums;
using Qualetro.Modules.ApiDesign.Contracts.Internal;
using Qualetro.Modules.ApiDesign.Contracts.Queries;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Schemas;
using Qualetro.Modules.ApiDesign.Domain.Services;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.ApiDesign.Infrastructure.Persistence;
using Qualetro.Modules.ApiDesign.Infrastructure.Schemas.Exceptions;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.AiContext;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Codegen;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Contracts;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Diff;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Invariants;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Lint;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Lint.Rules;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.ModeTransition;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Parsing;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Shared;
using Qualetro.Modules.ApiDesign.Infrastructure.Services.Versioning;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Shared.Constants;
using Qualetro.Shared.Errors;
using Qualetro.Shared.Status;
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
    /// Returns the translation for one exact locale, or null when there is none; the locale is
    /// matched as given, with no fallback to another locale.
    /// </summary>
    public async Task<SpecTranslationDto?> GetSpecTranslationAsync(
        long specId,
        string locale,
        CancellationToken cancellationToken)
    {
        // FirstOrDefault has no ordering, so if several rows share a spec and locale, which one is
        // returned is not fixed.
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
    /// Returns every translation of the specification in no set order; an unknown spec gives an
    /// empty list. Deleted specifications are not filtered out here.
    /// </summary>
    public async Task<IReadOnlyList<SpecTranslationDto>> GetSpecTranslationsAsync(
        long specId,
        CancellationToken cancellationToken)
    {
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

    /// <summary>
    /// Reports three 0/1 flags for a specification: whether it exists, whether it has a published
    /// version, and whether a versioning strategy is set.
    /// </summary>
    public async Task<VersioningDisciplineDto> GetVersioningDisciplineAsync(
        long specId,
        CancellationToken cancellationToken)
    {
        // Projects only whether a strategy is set, so the specification row itself is never loaded
        // or tracked.
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.Id == specId && !s.IsDeleted)
            .Select(s => new { HasVersioningStrategy = s.VersioningStrategy != null })
            .FirstOrDefaultAsync(cancellationToken);

        // A missing or soft-deleted specification reports all three flags as 0, so callers cannot
        // tell it apart from a spec that has nothing yet except by the first flag.
        if (spec is null)
        {
            return new VersioningDisciplineDto(0, 0, 0);
        }

        // Only non-deleted versions in the Published state count; drafts or deleted published
        // versions leave this flag at 0.
        var hasPublishedVersion = await _dbContext.SpecVersions
            .AsNoTracking()
            .AnyAsync(
                v => v.ApiSpecificationId == specId
                     && v.Status == SpecVersionStatus.Published
                     && !v.IsDeleted,
                cancellationToken);

        return new VersioningDisciplineDto(
            1,
            hasPublishedVersion ? 1 : 0,
            spec.HasVersioningStrategy ? 1 : 0);
    }
}
