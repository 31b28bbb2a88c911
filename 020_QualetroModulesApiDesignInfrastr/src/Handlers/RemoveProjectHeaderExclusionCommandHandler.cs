/*
 * Deletes a project-level header exclusion. It matches the exclusion's public id together with the
 * resolved project id, so an exclusion owned by another project is reported as not found. After
 * the delete is saved, the header policy resolver's cache is cleared for the whole project.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.RemoveProjectHeaderExclusion;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RemoveProjectHeaderExclusionCommandHandler : ICommandHandler<RemoveProjectHeaderExclusionCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IHeaderPolicyResolver _resolver;

    public RemoveProjectHeaderExclusionCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IHeaderPolicyResolver resolver)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _resolver = resolver;
    }

    public async Task Handle(RemoveProjectHeaderExclusionCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // No specification or response is checked here. The match rests only on the exclusion's
        // own ProjectId, so this reaches any exclusion stored with that project id.
        var exclusion = await _dbContext.ResponseHeaderExclusions
            .Where(e => e.PublicId == request.ExclusionPublicId
                && e.ProjectId == projectId)
            .FirstOrDefaultAsync(cancellationToken);

        if (exclusion is null)
            throw new NotFoundException("Header exclusion not found.", "EXCLUSION_NOT_FOUND");

        _dbContext.ResponseHeaderExclusions.Remove(exclusion);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // This is reached only once the delete has been saved. If SaveChangesAsync throws, the
        // project's cache is left as it was.
        _resolver.InvalidateCacheForProject(projectId);
    }
}
