/*
 * Resolves the headers that apply to one response of an endpoint in an API specification. It looks
 * up the project by public id, then the specification within that project, then the response
 * through an endpoint of that specification. Each failed lookup throws a not-found error with its
 * own code. Only after every lookup passes are the ids handed to the header policy resolver, which
 * produces the result.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetResolvedHeaders;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetResolvedHeadersQueryHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IHeaderPolicyResolver resolver)
    : IQueryHandler<GetResolvedHeadersQuery, List<ResolvedHeaderDto>>
{
    public async Task<List<ResolvedHeaderDto>> Handle(GetResolvedHeadersQuery request, CancellationToken cancellationToken)
    {
        // The specification lookup below is scoped by this id, so a specification from another
        // project is not found.
        long projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // The Any subquery ties the response to an endpoint of this specification, but it does not
        // check that endpoint's deletion flag.
        var response = await dbContext.EndpointResponses
            .Where(r => r.PublicId == request.ResponsePublicId && !r.IsDeleted
                && dbContext.Endpoints.Any(e => e.Id == r.EndpointId && e.ApiSpecificationId == spec.Id))
            .Select(r => new { r.Id, r.StatusCode, r.EndpointId })
            .FirstOrDefaultAsync(cancellationToken);

        if (response == null)
            throw new NotFoundException("Response not found.", "RESPONSE_NOT_FOUND");

        // Reads the endpoint's ApiSpecificationId. FirstOrDefault returns 0 when the endpoint is
        // deleted or missing, and the check below turns that into a not-found error.
        long endpointId = await dbContext.Endpoints
            .Where(e => e.Id == response.EndpointId && !e.IsDeleted)
            .Select(e => e.ApiSpecificationId)
            .FirstOrDefaultAsync(cancellationToken);

        if (endpointId == 0)
            throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        return await resolver.ResolveHeadersForResponseAsync(endpointId, response.Id, response.StatusCode, cancellationToken);
    }
}
