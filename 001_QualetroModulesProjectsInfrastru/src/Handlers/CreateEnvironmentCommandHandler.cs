/*
 * Creates a new environment in a project and returns it as a DTO. Handle checks edit permission,
 * loads the non-deleted project, rejects a name already used in that project, and requires
 * docs-source environments to freeze versions. It then clears exclusive roles from sibling
 * environments, and only after that builds, adds and saves the new row. Each rejection throws a
 * coded not-found, conflict or validation exception before anything is added to the context.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Commands.CreateEnvironment;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Services;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class CreateEnvironmentCommandHandler : ICommandHandler<CreateEnvironmentCommand, EnvironmentDto>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;

    public CreateEnvironmentCommandHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _authService = authService;
    }

    public async Task<EnvironmentDto> Handle(CreateEnvironmentCommand request, CancellationToken cancellationToken)
    {
        // Permission is checked against the public id before any database lookup, so whether the
        // project exists is only examined after this call returns.
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        // Resolve project internal ID
        var project = await _dbContext.Projects
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);

        // The query filters out soft-deleted projects, so they land here as not found too.
        if (project == null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // Check if name already exists in that project
        var nameExists = await _dbContext.Environments
            .AnyAsync(e => e.ProjectId == project.Id && e.Name == request.Name, cancellationToken);

        // Names are compared exactly and only within this project; the same name may exist in
        // another project.
        if (nameExists)
        {
            throw new ConflictException("Environment with this name already exists.", "ENVIRONMENT_NAME_EXISTS");
        }

        // A documentation source environment must freeze its versions.
        if (request.IsDocsSource && !request.FreezesVersion)
        {
            // For example, IsDocsSource true with FreezesVersion false throws here, and because
            // this check comes before the sibling clearing, a rejected request never reaches that
            // call.
            throw new ValidationException(
                "An environment that feeds the public documentation must also freeze its versions.",
                "DOCS_SOURCE_REQUIRES_FREEZE");
        }

        // Enforce singleton invariants before persisting the new row.
        await EnvironmentRoleAssignment.ClearExclusiveRolesFromSiblingsAsync(
            _dbContext, project.Id,
            excludeEnvironmentId: 0,
            isDocsSource: request.IsDocsSource,
            isMockSource: request.IsMockSource,
            userId: request.UserId,
            cancellationToken);

        // The new environment is built only after the sibling roles are cleared, and it has no id
        // before saving, which is why the call above passes 0 as the id to exclude.
        var environment = ProjectEnvironment.Create(
            project.Id,
            request.Name,
            request.Type,
            request.BaseUrl,
            request.FreezesVersion,
            request.IsDocsSource,
            request.IsMockSource);
        environment.SetCreated(request.UserId);

        _dbContext.Environments.Add(environment);
        await _dbContext.SaveChangesAsync(cancellationToken);

        return new EnvironmentDto(
            environment.PublicId,
            environment.Name,
            environment.Type,
            environment.BaseUrl,
            environment.CreatedAt,
            0,
            environment.FreezesVersion,
            environment.IsDocsSource,
            environment.IsMockSource,
            environment.IsReadOnly);
    }
}
