/*
 * Computes documentation coverage counts for a project and returns a draft response projection for
 * a single endpoint. Coverage reads only non-deleted specifications and endpoints. The projection
 * is built only when the endpoint's spec version is still in Draft or Review.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule :
    IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    public async Task<DocumentationCoverageDto> GetDocumentationCoverageAsync(long projectId, CancellationToken cancellationToken = default)
    {
        var activeSpecIds = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => s.Id)
            .ToListAsync(cancellationToken);

        // A project without active specifications short-circuits to all-zero coverage, skipping
        // the endpoint query.
        if (activeSpecIds.Count == 0)
            return new DocumentationCoverageDto(0, 0, 0);

        // Each endpoint counts as described if it has a Summary or a Description. It counts as
        // exemplified if any of its responses or request bodies names an example fixture. For
        // instance, three endpoints where one has only a summary and another has only a response
        // example yield (3, 1, 1).
        var endpoints = await _dbContext.Endpoints.AsNoTracking()
            .Where(e => activeSpecIds.Contains(e.ApiSpecificationId) && !e.IsDeleted)
            .Select(e => new
            {
                HasDescription = e.Summary != null || e.Description != null,
                HasExamples = _dbContext.EndpointResponses.Any(r => r.EndpointId == e.Id && r.ExampleFixtureName != null)
                    || _dbContext.EndpointRequestBodies.Any(rb => rb.EndpointId == e.Id && rb.ExampleFixtureName != null)
            })
            .ToListAsync(cancellationToken);

        return new DocumentationCoverageDto(
            endpoints.Count,
            endpoints.Count(e => e.HasDescription),
            endpoints.Count(e => e.HasExamples));
    }

    public async Task<DraftResponseProjectionDto?> GetDraftResponseProjectionForEndpointAsync(long endpointId, CancellationToken cancellationToken = default)
    {
        var endpoint = await LoadEndpointForProjectionAsync(endpointId, cancellationToken);

        // Covers both a missing endpoint and one not attached to a spec version.
        if (endpoint?.SpecVersionId is null)
            return null;

        var draftIsActive = await _dbContext.SpecVersions.AsNoTracking()
            .AnyAsync(v => v.Id == endpoint.SpecVersionId.Value && !v.IsDeleted && (v.Status == VersionStatus.Draft || v.Status == VersionStatus.Review), cancellationToken);

        // Versions that are deleted, or in any status other than Draft or Review, give null
        // instead of a projection.
        return draftIsActive ? await BuildResponseProjectionAsync(endpoint, endpoint.SpecVersionId.Value, cancellationToken) : null;
    }
}
