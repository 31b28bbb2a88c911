/*
 * Deletes one response-level header exclusion by following a chain of ownership: project, then
 * specification, then response, then exclusion. The project is resolved from its public id and
 * organization. The specification must belong to that project, the response to an endpoint of that
 * specification, and the exclusion to that response. If any link fails, a NotFoundException with
 * its own error code is thrown and nothing is changed.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.RemoveHeaderExclusion;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RemoveHeaderExclusionCommandHandler : ICommandHandler<RemoveHeaderExclusionCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public RemoveHeaderExclusionCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }

    /// <summary>
    /// Only ids are projected for the spec and the response, so those rows are never loaded as
    /// entities. The exclusion is the only entity tracked, because Remove needs it.
    /// </summary>
    public async Task Handle(RemoveHeaderExclusionCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // The named "Branch" query filter is skipped, so a response flagged IsDeleted is kept out
        // only by the explicit check. The Any subquery ties the response to an endpoint of this
        // spec.
        var response = await _dbContext.EndpointResponses
            .IgnoreQueryFilters(["Branch"])
            .Where(r => r.PublicId == request.ResponsePublicId
                && !r.IsDeleted
                && _dbContext.Endpoints.Any(e =>
                    e.Id == r.EndpointId
                    && e.ApiSpecificationId == spec.Id))
            .Select(r => new { r.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (response is null)
            throw new NotFoundException("Response not found.", "RESPONSE_NOT_FOUND");

        var exclusion = await _dbContext.ResponseHeaderExclusions
            .Where(e => e.PublicId == request.ExclusionPublicId
                     && e.EndpointResponseId == response.Id)
            .FirstOrDefaultAsync(cancellationToken);

        if (exclusion is null)
            throw new NotFoundException("Header exclusion not found.", "EXCLUSION_NOT_FOUND");

        _dbContext.ResponseHeaderExclusions.Remove(exclusion);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // This runs only after SaveChangesAsync succeeds, so a failed save leaves this spec's
        // cached policy untouched.
        _resolver.InvalidateCache(spec.Id);
    }
}
