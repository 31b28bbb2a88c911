/*
 * Deletes an endpoint tag from an editable API specification version, resolving scope in order:
 * project within the organization, specification within that project, version within that
 * specification, then tag within that specification. Each missing record raises a not-found error
 * with its own code, and a version that is not mutable raises a conflict. The tag change and
 * endpoint retagging are saved together in one SaveChangesAsync call.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteEndpointTag;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteEndpointTagCommandHandler : ICommandHandler<DeleteEndpointTagCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Used only to turn the project's public id and organization into the internal project id.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;

    public DeleteEndpointTagCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(DeleteEndpointTagCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null) throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null) throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        if (!version.IsMutable)
        {
            throw new ConflictException(
                "Published or deprecated versions cannot be modified.",
                "VERSION_IMMUTABLE");
        }

        var ep = await _dbContext.EndpointTags.FirstOrDefaultAsync(
            t => t.PublicId == request.TagPublicId &&
                 t.ApiSpecificationId == spec.Id &&
                (t.SpecVersionId == version.Id || t.SpecVersionId == null),
            cancellationToken);

        if (ep == null) throw new NotFoundException("Tag not found.", "TAG_NOT_FOUND");

        // Records the deleter and takes the tag off the version's endpoints; nothing is persisted
        // until SaveChangesAsync runs.
        ep.Delete(request.DeleterUserId);
        // Runs before saving, so the endpoint changes and the tag deletion commit in the same
        // SaveChangesAsync call.
        await UpdateEndpointTagCommandHandler.RetagEndpointsAsync(_dbContext, version.Id, ep.Name, null, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
