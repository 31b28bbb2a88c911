/*
 * Resolves the headers that apply to one endpoint. It turns the project's public id into an
 * internal id, finds that project's non-deleted specification and then the non-deleted endpoint
 * inside that specification. Both internal ids go to the header policy resolver, whose map is
 * wrapped in the DTO. A failed lookup throws NotFoundException with its own code, so each step
 * runs only after the earlier ones succeed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResolvedHeadersForEndpoint;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetResolvedHeadersForEndpointQueryHandler : IQueryHandler<GetResolvedHeadersForEndpointQuery, EndpointResolvedHeadersDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public GetResolvedHeadersForEndpointQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }

    public async Task<EndpointResolvedHeadersDto> Handle(GetResolvedHeadersForEndpointQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        // Filtering by projectId means a specification from another project counts as not found,
        // even when its public id matches.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Because the endpoint is scoped to spec.Id, an endpoint whose public id matches but sits
        // under another specification raises ENDPOINT_NOT_FOUND.
        var endpoint = await _dbContext.Endpoints
            .Where(e => e.PublicId == request.EndpointPublicId && !e.IsDeleted && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.ApiSpecificationId })
            .FirstOrDefaultAsync(cancellationToken);

        if (endpoint == null)
        {
            throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");
        }

        // endpoint.ApiSpecificationId always equals spec.Id here because of the filter above.
        var map = await _resolver.BulkResolveForEndpointAsync(endpoint.ApiSpecificationId, endpoint.Id, cancellationToken);
        return new EndpointResolvedHeadersDto(map);
    }
}
