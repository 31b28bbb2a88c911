/*
 * Updates one environment of a non-deleted project after checking edit rights on that project,
 * then ends with a single SaveChangesAsync. Control runs through authorization, a project lookup,
 * an environment lookup limited to that project, a name-uniqueness check, field updates, role
 * validation, and clearing of exclusive roles from sibling environments. Null type and role flags
 * in the request keep the stored values.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.UpdateEnvironment;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Services;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class UpdateEnvironmentCommandHandler : ICommandHandler<UpdateEnvironmentCommand>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;

    public UpdateEnvironmentCommandHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _authService = authService;
    }

    public async Task Handle(UpdateEnvironmentCommand request, CancellationToken cancellationToken)
    {
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        var project = await _dbContext.Projects.FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);
        if (project == null) throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // Matching on ProjectId as well as PublicId stops an environment of another project from
        // being reached through this project's id.
        var environment = await _dbContext.Environments.FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id, cancellationToken);
        if (environment == null) throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        // Uniqueness is queried only when the name changes, and excluding environment.Id stops the
        // row from conflicting with itself.
        if (environment.Name != request.Name)
        {
            var existing = await _dbContext.Environments.AnyAsync(e => e.ProjectId == project.Id && e.Name == request.Name && e.Id != environment.Id, cancellationToken);
            if (existing) throw new ConflictException("Environment with this name already exists.", "ENVIRONMENT_NAME_EXISTS");
        }

        // A null Type keeps the current type, but BaseUrl is passed to Update exactly as given.
        environment.Update(request.Name, request.Type ?? environment.Type, request.BaseUrl);

        // Each flag falls back to the stored value when null; for example, IsDocsSource true with
        // FreezesVersion null on a non-freezing environment gives freezesVersion false and the
        // ValidationException below.
        var freezesVersion = request.FreezesVersion ?? environment.FreezesVersion;
        var isDocsSource = request.IsDocsSource ?? environment.IsDocsSource;
        var isMockSource = request.IsMockSource ?? environment.IsMockSource;

        // A docs source must also freeze its versions.
        if (isDocsSource && !freezesVersion)
        {
            // Throwing here means SaveChangesAsync is never reached, so the in-memory changes from
            // Update are not persisted.
            throw new ValidationException(
                "An environment that feeds the public documentation must also freeze its versions.",
                "DOCS_SOURCE_REQUIRES_FREEZE");
        }

        // The docs and mock source roles are exclusive per project; granting a role here
        // clears it from the sibling environments.
        await EnvironmentRoleAssignment.ClearExclusiveRolesFromSiblingsAsync(
            _dbContext, project.Id, environment.Id, isDocsSource, isMockSource, request.UserId, cancellationToken);

        environment.SetRoles(freezesVersion, isDocsSource, isMockSource);
        environment.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
