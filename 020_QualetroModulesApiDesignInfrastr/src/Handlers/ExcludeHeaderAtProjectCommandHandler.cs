/*
 * Records that an organization-level header component is excluded from one project's responses.
 * The handler resolves the project's internal id and loads the header by public id within the same
 * organization, ignoring deleted headers. It rejects a repeat exclusion, saves the new one, then
 * clears the resolver's cache for that project.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Application.Commands.ExcludeHeaderAtProject;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ExcludeHeaderAtProjectCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IHeaderPolicyResolver resolver)
    : ICommandHandler<ExcludeHeaderAtProjectCommand, HeaderExclusionDto>
{
    public async Task<HeaderExclusionDto> Handle(ExcludeHeaderAtProjectCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext
            .RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only id, public id and name are read. A header from another organization, or one marked
        // deleted, counts as not found.
        var headerComponent = await dbContext.HeaderComponents
            .Where(h => h.PublicId == request.HeaderComponentPublicId
                        && h.OrganizationId == request.OrganizationId
                        && !h.IsDeleted)
            .Select(h => new { h.Id, h.PublicId, h.Name })
            .FirstOrDefaultAsync(cancellationToken);

        if (headerComponent == null)
            throw new NotFoundException(
                "Header component not found or is not an organization-level component.",
                "HEADER_COMPONENT_NOT_FOUND");

        // Duplicates are matched on the internal project and header ids, so an existing pair gives
        // a conflict instead of a second row.
        var existing = await dbContext.ResponseHeaderExclusions
            .AnyAsync(e => e.ProjectId == projectId
                           && e.HeaderComponentId == headerComponent.Id,
                      cancellationToken);

        if (existing)
            throw new ConflictException(
                "This header is already excluded at project level.",
                "EXCLUSION_EXISTS");

        var exclusion = ResponseHeaderExclusion.CreateForProject(
            projectId,
            headerComponent.Id,
            request.Reason);

        dbContext.ResponseHeaderExclusions.Add(exclusion);
        await dbContext.SaveChangesAsync(cancellationToken);

        // This runs after SaveChangesAsync succeeds, so a failed save leaves the project's cached
        // data untouched.
        resolver.InvalidateCacheForProject(projectId);

        return new HeaderExclusionDto(
            exclusion.PublicId,
            headerComponent.PublicId,
            headerComponent.Name,
            exclusion.Reason);
    }
}
