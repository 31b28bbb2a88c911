/*
 * Works out, before a spec version is published, which dependent projects its breaking changes
 * would affect and whether publishing needs an acknowledgement. The handler resolves the project,
 * spec and version from public ids in that order, with each lookup scoped by the id found before
 * it. It then finds the latest earlier version of the same spec and sends a classify query through
 * MediatR to compare the two. Breaking changes become change descriptors for the service catalog's
 * impact analysis, and the dependents it returns are mapped into the result. The organisation's
 * governance config is read only when dependents exist.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Queries.ClassifyVersionChanges;
using Qualetro.Modules.ApiDesign.Application.Queries.PrePublishImpactAnalysis;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using MediatR;
using Qualetro.Modules.ServiceCatalog.Contracts;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Reads from two database contexts: projects come from the projects module, while specs, versions
/// and governance configs come from the API design module.
/// </summary>
public sealed class PrePublishImpactAnalysisQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    ISender sender,
    IServiceCatalogModule serviceCatalog,
    ILogger<PrePublishImpactAnalysisQueryHandler> logger)
    : IQueryHandler<PrePublishImpactAnalysisQuery, PrePublishImpactResult>
{
    /// <summary>
    /// Throws NotFoundException for the first of project, spec or version that cannot be found, and
    /// the project and spec lookups also skip soft-deleted rows; every later step relies on all
    /// three ids.
    /// </summary>
    public async Task<PrePublishImpactResult> Handle(
        PrePublishImpactAnalysisQuery request,
        CancellationToken cancellationToken)
    {
        // 1. Resolve project internal Id
        var project = await projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // 2. Resolve spec internal Id
        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // 3. Resolve version internal Id
        var version = await dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.CreatedAt })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // 4. Resolve previous version (the one before with CreatedAt < this version's CreatedAt)
        var previousVersion = await dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id && v.Id != version.Id && v.CreatedAt < version.CreatedAt && !v.IsDeleted)
            .OrderByDescending(v => v.CreatedAt)
            .Select(v => new { v.PublicId })
            .FirstOrDefaultAsync(cancellationToken);

        // 5. If no previous version => return empty result (initial publish, no prior version)
        if (previousVersion is null)
        {
            // With no earlier version there is nothing to compare against, so the result has null
            // dependents, zero counts, severity "none" and both flags false.
            return new PrePublishImpactResult(null, 0, 0, 0, 0, "none", false, false);
        }

        // 6. Call existing classify query to get breaking changes
        var classifyResult = await sender.Send(
            new ClassifyVersionChangesQuery(
                request.OrganizationId,
                request.ProjectPublicId,
                request.SpecPublicId,
                previousVersion.PublicId,
                request.VersionPublicId,
                request.ActorUserId),
            cancellationToken);

        // A zero breaking count ends the flow here without calling the service catalog, since the
        // descriptors below are built only from changes classified as "breaking".
        if (classifyResult.BreakingCount == 0)
        {
            // Returns the same empty result as a first publish, with null dependents rather than
            // an empty list.
            return new PrePublishImpactResult(null, 0, 0, 0, 0, "none", false, false);
        }

        // 7. Map breaking changes to EndpointChangeDescriptor[] for ServiceCatalog impact analysis
        var breakingDescriptors = classifyResult.ClassifiedChanges
            .Where(c => c.Classification == "breaking")
            .Select(c => new EndpointChangeDescriptor(
                0, // InternalId not applicable
                Guid.Empty, // ChangedEndpointPublicId not applicable here
                MapToChangeType(c.RuleId),
                c.AffectedEntity,
                null, // NewPath
                c.Description))
            .ToList();

        // 8. Call ServiceCatalog impact analysis
        ImpactAnalysisResult? impactResult = null;
        // A failure in the service catalog call is logged and swallowed, leaving impactResult
        // null, so the handler still returns: dependents null, counts zero, severity "none" and
        // both flags false.
        try
        {
            // Passes the organisation id read from the project row and the internal spec id,
            // whereas the classify query above received request.OrganizationId and public ids.
            impactResult = await serviceCatalog.AnalyzeSpecImpactAsync(
                project.OrganizationId,
                spec.Id,
                breakingDescriptors,
                cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to run impact analysis for spec {SpecId}", spec.Id);
        }

        // 9. Map dependents
        var affectedDependents = impactResult?.Dependents.Select(d => new PrePublishAffectedDependent(
            d.DependentProjectPublicId,
            d.DependentProjectName,
            d.Criticality.ToString().ToLowerInvariant(),
            d.Reasons.Select(r => r.Description).ToList(),
            d.AffectedTestCaseIds.Count,
            d.AffectedMockRuleIds.Count)).ToList();

        // 10. Compose severity
        var hasDependents = (impactResult?.Dependents.Count ?? 0) > 0;
        // Enum names are lowercased, so ImpactSeverity.High becomes "high"; with no impact result
        // the value is "none", matching the early returns.
        var severity = impactResult?.OverallSeverity.ToString().ToLowerInvariant() ?? "none";

        // 11. Compose needsAcknowledgement: governance setting + severity gate + has dependents
        var needsAcknowledgement = false;
        // Governance is only consulted when dependents were found, so acknowledgement can never be
        // required for a spec that nothing depends on.
        if (hasDependents)
        {
            var governanceConfig = await dbContext.OrgGovernanceConfigs
                .AsNoTracking()
                .Where(c => c.OrganizationId == project.OrganizationId)
                .FirstOrDefaultAsync(cancellationToken);
            // A missing governance config row counts as acknowledgement not required.
            var ackRequired = governanceConfig?.PublishRequiresImpactAcknowledgement ?? false;
            // The org setting and a Critical or High overall severity are both needed; for
            // example, the setting turned on with Medium severity still gives false.
            needsAcknowledgement = ackRequired
                && impactResult?.OverallSeverity is ImpactSeverity.Critical or ImpactSeverity.High;
        }

        // Per-severity counts come from the impact result as given, not recounted from the mapped
        // dependents, and default to zero when analysis failed.
        return new PrePublishImpactResult(
            affectedDependents,
            impactResult?.CriticalCount ?? 0,
            impactResult?.HighCount ?? 0,
            impactResult?.MediumCount ?? 0,
            impactResult?.LowCount ?? 0,
            severity,
            needsAcknowledgement,
            hasDependents);
    }

    /// <summary>
    /// Several classifier rule ids collapse onto one change type; for example, a removed endpoint is
    /// treated as a changed method. Any unrecognised rule id becomes PropertyTypeChanged, so a new
    /// breaking rule still reaches impact analysis instead of being dropped.
    /// </summary>
    private static EndpointChangeType MapToChangeType(string ruleId) => ruleId switch
    {
        "endpoint-removed" or "endpoint-method-changed" => EndpointChangeType.MethodChanged,
        "endpoint-path-changed" => EndpointChangeType.PathChanged,
        "required-param-added" or "required-field-added" => EndpointChangeType.RequiredFieldAdded,
        "property-removed" or "field-removed" => EndpointChangeType.PropertyRemoved,
        "property-type-changed" or "type-changed" => EndpointChangeType.PropertyTypeChanged,
        "response-removed" or "response-schema-changed" => EndpointChangeType.ResponseSchemaChanged,
        _ => EndpointChangeType.PropertyTypeChanged, // default fallback
    };
}
