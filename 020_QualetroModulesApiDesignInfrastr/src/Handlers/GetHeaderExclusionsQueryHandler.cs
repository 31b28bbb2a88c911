/*
 * Lists the header exclusions recorded for one endpoint response, scoped by project and API
 * specification. Handle turns the project public id into an internal id, checks that the
 * specification belongs to that project and is not deleted, and then finds the response. Only
 * after that does it project the response's exclusions into DTOs. Each lookup depends on the id
 * from the one before it, so the steps must run in this order. A missing specification or response
 * throws NotFoundException with its own error code.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetHeaderExclusions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetHeaderExclusionsQueryHandler : IQueryHandler<GetHeaderExclusionsQuery, HeaderExclusionListDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetHeaderExclusionsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<HeaderExclusionListDto> Handle(GetHeaderExclusionsQuery request,
        CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications.Where(s =>
                s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
                   ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // The Any subquery matches the response only if its endpoint belongs to this
        // specification, so a response id from another specification is reported as not found.
        var response = await _dbContext.EndpointResponses.Where(r => r.PublicId == request.ResponsePublicId && !r.IsDeleted && _dbContext.Endpoints.Any(e => e.Id == r.EndpointId && e.ApiSpecificationId == spec.Id))
            .Select(r => new { r.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (response == null)
            throw new NotFoundException("Response not found.", "RESPONSE_NOT_FOUND");

        // If the response has no exclusions, the result is an empty list with a count of 0, not an
        // error.
        var exclusions = await _dbContext.ResponseHeaderExclusions.Where(e => e.EndpointResponseId == response.Id ).Include(e => e.HeaderComponent)
            .Select(e => new HeaderExclusionDto(e.PublicId, e.HeaderComponent.PublicId, e.HeaderComponent.Name, e.Reason))
            .ToListAsync(cancellationToken);

        return new HeaderExclusionListDto(exclusions, exclusions.Count);
    }
}
