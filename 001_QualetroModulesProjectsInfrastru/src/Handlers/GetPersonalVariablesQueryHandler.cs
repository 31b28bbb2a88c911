/*
 * Returns the personal variables one user holds in one environment of a project, with secret
 * values masked. After an access check it resolves the project, then the environment inside that
 * project, then the user's variables there, sorted by key. Each step needs the internal id found
 * by the step before it, and each missing level raises its own not-found error.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Application.Queries.GetPersonalVariables;
using Qualetro.Modules.Projects.Contracts.Dtos;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Projects.Infrastructure.Handlers;

public class GetPersonalVariablesQueryHandler : IQueryHandler<GetPersonalVariablesQuery, IReadOnlyList<PersonalVariableDto>>
{
    private readonly ProjectsDbContext _dbContext;
    private readonly IResourceAuthorizationService _authService;

    public GetPersonalVariablesQueryHandler(ProjectsDbContext dbContext, IResourceAuthorizationService authService)
    {
        _dbContext = dbContext;
        _authService = authService;
    }

    public async Task<IReadOnlyList<PersonalVariableDto>> Handle(GetPersonalVariablesQuery request, CancellationToken cancellationToken)
    {
        await _authService.EnsureCanAccessProjectAsync(request.ProjectPublicId, cancellationToken);

        // Soft-deleted projects count as missing here.
        var project = await _dbContext.Projects.AsNoTracking()
            .FirstOrDefaultAsync(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted, cancellationToken);
        if (project is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // Matching on ProjectId as well as the public id means an environment that belongs to
        // another project is reported as not found.
        var environment = await _dbContext.Environments.AsNoTracking()
            .FirstOrDefaultAsync(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == project.Id, cancellationToken);
        if (environment is null)
        {
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
        }

        // Filters on the UserId carried by the request, so only that user's variables for this
        // environment come back. A user with none gets an empty list rather than an error.
        var variables = await _dbContext.PersonalVariables
            .AsNoTracking()
            .Where(v => v.UserId == request.UserId && v.EnvironmentId == environment.Id)
            .OrderBy(v => v.Key)
            .ToListAsync(cancellationToken);

        // Uses the same masking as organization variables: a secret's value is replaced by a fixed
        // mask, while its key, secret flag and description stay visible.
        return variables.Select(v => new PersonalVariableDto(
            v.PublicId,
            v.Key,
            v.IsSecret ? "********" : v.Value,
            v.IsSecret,
            v.Description)).ToList();
    }
}
