/*
 * Deletes an API specification: it checks the caller may edit the project and resolves the
 * project's internal id from its public id. It then loads the live specification within that
 * project and calls the entity's Delete with the deleting user before saving.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteApiSpec;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Projects.Infrastructure.Data;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteApiSpecCommandHandler : ICommandHandler<DeleteApiSpecCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IResourceAuthorizationService _authService;

    public DeleteApiSpecCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _authService = authService;
    }

    public async Task Handle(DeleteApiSpecCommand request, CancellationToken cancellationToken)
    {
        // Authorization runs before any lookup, so a caller without edit rights fails here before
        // learning whether the specification exists.
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Matching on ProjectId stops a specification of another project from being deleted
        // through this one. Rows already flagged IsDeleted are skipped, so a second delete throws
        // NotFoundException.
        var spec = await _dbContext.ApiSpecifications
            .FirstOrDefaultAsync(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId && !s.IsDeleted, cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        }

        spec.Delete(request.DeleterUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
