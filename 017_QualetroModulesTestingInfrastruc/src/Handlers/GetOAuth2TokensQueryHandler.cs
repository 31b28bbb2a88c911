/*
 * Returns the OAuth2 tokens stored for one environment of a project, newest first, as DTOs. It
 * resolves the project's internal id from the projects context, then finds the environment by
 * public id within that project, and only then reads tokens from the testing context by the
 * environment's internal id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetOAuth2Tokens;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetOAuth2TokensQueryHandler : IQueryHandler<GetOAuth2TokensQuery, List<OAuth2TokenDto>>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetOAuth2TokensQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<List<OAuth2TokenDto>> Handle(GetOAuth2TokensQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Filtering on the project id means an environment public id from another project finds
        // nothing. Only the internal Id is selected, since that is all the token query needs.
        var environment = await _projectsDbContext.Environments
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId)
            .Select(e => new { e.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (environment is null)
        {
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
        }

        // The expired flag is computed when the query runs, against UtcNow. A token with a null
        // ExpiresAt is never expired, and one whose ExpiresAt equals the current time already
        // counts as expired.
        var tokens = await _dbContext.OAuth2Tokens
            .AsNoTracking()
            .Where(t => t.EnvironmentId == environment.Id)
            .OrderByDescending(t => t.CreatedAt)
            .Select(t => new OAuth2TokenDto(
                t.PublicId,
                t.TokenName,
                t.Scope,
                t.GrantType,
                t.IsActive,
                t.ExpiresAt,
                t.ExpiresAt.HasValue && t.ExpiresAt.Value <= DateTime.UtcNow,
                t.CreatedAt,
                t.ModifiedAt))
            .ToListAsync(cancellationToken);

        return tokens;
    }
}
