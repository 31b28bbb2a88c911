/*
 * Runs three read-only, no-tracking queries through the partial class's shared _dbContext:
 * documentation coverage counts for one specification's endpoints, a map from endpoint ids to
 * their specification ids, and basic details of a specification found by public id within one
 * organization. Soft-deleted rows are excluded in each.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.EventHandlers;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<DocumentationCoverageDto> GetSpecDocumentationCoverageAsync(long specId, CancellationToken cancellationToken = default)
    {
        // Each endpoint becomes two flags in one query. It has examples if any of its responses or
        // request bodies names an example fixture, so an endpoint with both still counts once.
        var endpoints = await _dbContext.Endpoints.AsNoTracking().Where(e => e.ApiSpecificationId == specId && !e.IsDeleted).Select(e => new { HasDescription = e.Summary != null || e.Description != null, HasExamples = _dbContext.EndpointResponses.Any(r => r.EndpointId == e.Id && r.ExampleFixtureName != null) || _dbContext.EndpointRequestBodies.Any(rb => rb.EndpointId == e.Id && rb.ExampleFixtureName != null) }).ToListAsync(cancellationToken);
        // The counts are taken in memory. For example, three endpoints, two with a summary or
        // description and one with an example, give (3, 2, 1).
        return new DocumentationCoverageDto(endpoints.Count, endpoints.Count(e => e.HasDescription), endpoints.Count(e => e.HasExamples));
    }

    public async Task<IReadOnlyDictionary<long, long>> GetSpecificationIdsByEndpointIdsAsync(IEnumerable<long> endpointIds, CancellationToken cancellationToken = default)
    {
        // The input is materialized so it is enumerated once and can be used in the query's
        // Contains.
        var ids = endpointIds.ToList();
        if (ids.Count == 0)
            return new Dictionary<long, long>();

        // Ids that are missing or soft-deleted are simply absent from the result. Duplicate input
        // ids yield a single entry.
        return await _dbContext.Endpoints.AsNoTracking().Where(e => ids.Contains(e.Id) && !e.IsDeleted).Select(e => new { e.Id, e.ApiSpecificationId }).ToDictionaryAsync(x => x.Id, x => x.ApiSpecificationId, cancellationToken);
    }

    public async Task<SpecBasicInfoDto?> GetSpecBasicInfoAsync(Guid specPublicId, long organizationId, CancellationToken cancellationToken = default)
    {
        // Returns null when no non-deleted specification with this public id belongs to the
        // organization.
        return await _dbContext.ApiSpecifications.AsNoTracking().Where(s => s.PublicId == specPublicId && s.OrganizationId == organizationId && !s.IsDeleted).Select(s => new SpecBasicInfoDto(s.Id, s.PublicId, s.Name)).FirstOrDefaultAsync(cancellationToken);
    }
}
