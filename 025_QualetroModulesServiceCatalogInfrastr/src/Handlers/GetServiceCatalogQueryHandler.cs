using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.ServiceCatalog.Application.Queries.GetServiceCatalog;
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Modules.ServiceCatalog.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Handlers;

/// <summary>
/// One row per spec of the organization with its project, owner (the project's creator), teams,
/// scorecard, Active dependency counts and endpoint count; filtered, sorted (name, score,
/// maturity, dependencies, endpoints, lastModified) and paged.
/// </summary>
public class GetServiceCatalogQueryHandler(ServiceCatalogDbContext dbContext, IApiDesignModule apiDesign, IIdentityModule identity, IBillingModule billing)
    : IQueryHandler<GetServiceCatalogQuery, ServiceCatalogListResponse>
{
    public async Task<ServiceCatalogListResponse> Handle(GetServiceCatalogQuery request, CancellationToken cancellationToken)
    {
        await billing.CheckFeatureAsync(request.OrganizationId, FeatureFlag.ServiceCatalog, cancellationToken);
        var org = request.OrganizationId;
        var specs = (await apiDesign.GetSpecProjectMappingAsync(org, cancellationToken)).Values.ToList();
        var teams = (await identity.GetTeamsForOrgAsync(org, cancellationToken)).ToDictionary(t => t.Id);
        var memberships = await identity.GetProjectTeamMembershipsAsync(org, cancellationToken);
        // An unknown team id falls back to 0 in the membership check.
        if (request.TeamPublicId is { } teamPublicId)
        {
            var teamId = teams.Values.FirstOrDefault(t => t.PublicId == teamPublicId)?.Id;
            specs = specs.Where(s => memberships.GetValueOrDefault(s.ProjectId)?.Contains(teamId ?? 0) == true).ToList();
        }
        // ToDictionaryAsync throws if two scorecards share a SpecId.
        var scorecards = await dbContext.ServiceScorecards.AsNoTracking()
            .Where(s => s.OrganizationId == org).ToDictionaryAsync(s => s.SpecId, cancellationToken);
        // External-service dependencies have no target spec, so they count only as outgoing.
        var edges = await dbContext.SpecDependencies.AsNoTracking()
            .Where(d => d.OrganizationId == org && d.Status == DependencyStatus.Active)
            .Select(d => new { d.SourceSpecId, d.TargetSpecId })
            .ToListAsync(cancellationToken);
        var endpointCounts = await apiDesign.GetEndpointCountsBySpecAsync(specs.Select(s => s.SpecId), cancellationToken);
        // Owners are fetched once for the distinct creators; a project without a creator gets no
        // owner.
        var owners = (await identity.GetUsersByIdsAsync(
                specs.Where(s => s.ProjectCreatedBy.HasValue).Select(s => s.ProjectCreatedBy!.Value).Distinct(), cancellationToken))
            .ToDictionary(u => u.Id);

        var items = specs.Select(s =>
        {
            var card = scorecards.GetValueOrDefault(s.SpecId);
            var owner = s.ProjectCreatedBy is { } createdBy ? owners.GetValueOrDefault(createdBy) : null;
            return new ServiceCatalogItemDto(
                s.SpecPublicId, s.SpecName, s.ProjectPublicId, s.ProjectName, s.ProjectSlug,
                owner?.Name, owner?.Email, owner?.AvatarUrl,
                (memberships.GetValueOrDefault(s.ProjectId) ?? []).Where(teams.ContainsKey).Select(id => teams[id].Name).ToList(),
                card?.OverallScore, card?.MaturityLevel,
                edges.Count(e => e.TargetSpecId == s.SpecId), edges.Count(e => e.SourceSpecId == s.SpecId),
                endpointCounts.GetValueOrDefault(s.SpecId), s.LastModifiedAt);
        });
        if (request.MaturityLevels is { Length: > 0 } levels)
            items = items.Where(i => i.MaturityLevel is { } level && levels.Contains(level));
        // A row without a scorecard has a null score, which fails both bounds, so any MinScore or
        // MaxScore drops it.
        if (request.MinScore is { } min)
            items = items.Where(i => i.OverallScore >= min);
        if (request.MaxScore is { } max)
            items = items.Where(i => i.OverallScore <= max);

        // A missing or unknown SortBy sorts by name, case-insensitively; null keys sort first when
        // ascending.
        Func<ServiceCatalogItemDto, object?> key = request.SortBy?.ToLowerInvariant() switch
        {
            "score" or "overallscore" => i => i.OverallScore,
            "maturity" or "maturitylevel" => i => i.MaturityLevel,
            "dependencies" => i => i.DependenciesInCount + i.DependenciesOutCount,
            "endpoints" or "endpointcount" => i => i.EndpointCount,
            "lastmodified" or "lastmodifiedat" => i => i.LastModifiedAt,
            _ => i => i.SpecName.ToLowerInvariant(),
        };
        // Any SortOrder other than "desc", in any case, is ascending.
        var sorted = string.Equals(request.SortOrder, "desc", StringComparison.OrdinalIgnoreCase)
            ? items.OrderByDescending(key) : items.OrderBy(key);
        // The total is counted after filtering and before paging.
        var all = sorted.ToList();
        // E.g. page 3 of size 20 skips 40 rows; PageSize 0 becomes 1, 500 becomes 100; a page past
        // the end is empty.
        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, 100);
        return new ServiceCatalogListResponse(all.Skip((page - 1) * pageSize).Take(pageSize).ToList(), all.Count, page, pageSize);
    }
}
