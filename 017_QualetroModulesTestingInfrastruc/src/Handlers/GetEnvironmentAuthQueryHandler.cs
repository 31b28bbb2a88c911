/*
 * Returns one environment's stored auth configuration with its secrets masked. It resolves the
 * project within the organization, finds the environment inside that project, and loads the
 * environment's auth config from the testing database. That config is then decrypted, masked, and
 * returned along with a flag saying whether it holds a literal secret.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetEnvironmentAuth;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetEnvironmentAuthQueryHandler : IQueryHandler<GetEnvironmentAuthQuery, EnvironmentAuthDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuthConfigSerializer _serializer;

    public GetEnvironmentAuthQueryHandler(
        TestingDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IAuthConfigSerializer serializer)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _serializer = serializer;
    }

    public async Task<EnvironmentAuthDto> Handle(GetEnvironmentAuthQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // The lookup is scoped to the resolved project, so an environment public id belonging to
        // another project ends in not found.
        var environment = await _projectsDbContext.Environments
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId)
            .Select(e => new { e.Id, e.PublicId })
            .FirstOrDefaultAsync(cancellationToken);

        if (environment == null)
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");

        var authConfig = await _dbContext.EnvironmentAuthConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.EnvironmentId == environment.Id, cancellationToken);

        // An environment with no auth config returns null instead of throwing, so callers must
        // handle a null result.
        if (authConfig == null)
            return null;

        // Decryption happens before masking, and the decrypted copy is kept for the literal-secret
        // check below.
        var decrypted = _serializer.DeserializeAndDecrypt(authConfig.AuthConfigJson);
        var masked = _serializer.MaskSecrets(decrypted);

        // The DTO carries only the masked config, while HasLiteralSecret is checked against the
        // decrypted one.
        return new EnvironmentAuthDto(
            authConfig.PublicId,
            environment.PublicId,
            masked.Type,
            masked,
            authConfig.CreatedAt,
            authConfig.ModifiedAt,
            _serializer.HasLiteralSecret(decrypted));
    }
}
