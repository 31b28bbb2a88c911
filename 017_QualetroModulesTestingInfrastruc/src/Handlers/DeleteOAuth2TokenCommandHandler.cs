/*
 * Removes an OAuth2 token once its environment is shown to belong to the resolved project. The
 * token is read from the testing context, its ownership is checked against environments in the
 * projects context, and then it is removed and saved.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.DeleteOAuth2Token;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class DeleteOAuth2TokenCommandHandler : ICommandHandler<DeleteOAuth2TokenCommand>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public DeleteOAuth2TokenCommandHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(DeleteOAuth2TokenCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // The token is fetched by public id alone; the next query scopes it to the project through
        // its EnvironmentId.
        var token = await _dbContext.OAuth2Tokens.FirstOrDefaultAsync(t => t.PublicId == request.TokenPublicId, cancellationToken);

        if (token == null)
            throw new NotFoundException("Token not found.", "TOKEN_NOT_FOUND");

        var envBelongsToProject = await _projectsDbContext.Environments
            .AnyAsync(e => e.Id == token.EnvironmentId && e.ProjectId == projectId, cancellationToken);

        // This uses the same message and code as a missing token, so a token in another project
        // cannot be told apart from one that does not exist.
        if (!envBelongsToProject)
            throw new NotFoundException("Token not found.", "TOKEN_NOT_FOUND");

        _dbContext.OAuth2Tokens.Remove(token);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
