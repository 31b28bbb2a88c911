using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.CopyEnvironmentAuth;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

/// <summary>
/// Copies the source environment's auth config onto the target environment of the same project,
/// replacing whatever the target had. The source is left unchanged.
/// </summary>
public class CopyEnvironmentAuthCommandHandler(
    TestingDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IAuthConfigSerializer serializer)
    : ICommandHandler<CopyEnvironmentAuthCommand, EnvironmentAuthDto>
{
    public async Task<EnvironmentAuthDto> Handle(CopyEnvironmentAuthCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Both environments must belong to the resolved project.
        var environments = await projectsDbContext.Environments
            .Where(e => e.ProjectId == projectId
                && (e.PublicId == request.SourceEnvironmentPublicId || e.PublicId == request.TargetEnvironmentPublicId))
            .Select(e => new { e.Id, e.PublicId })
            .ToListAsync(cancellationToken);

        var source = environments.FirstOrDefault(e => e.PublicId == request.SourceEnvironmentPublicId)
            ?? throw new NotFoundException("Source environment not found.", "ENVIRONMENT_NOT_FOUND");
        var target = environments.FirstOrDefault(e => e.PublicId == request.TargetEnvironmentPublicId)
            ?? throw new NotFoundException("Target environment not found.", "ENVIRONMENT_NOT_FOUND");

        var sourceAuth = await dbContext.EnvironmentAuthConfigs
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.EnvironmentId == source.Id, cancellationToken)
            ?? throw new NotFoundException("No auth configuration found for the source environment.", "AUTH_CONFIG_NOT_FOUND");

        // Decrypted and encrypted again, so the target row holds its own ciphertext of the same
        // config.
        var config = serializer.DeserializeAndDecrypt(sourceAuth.AuthConfigJson);
        var json = serializer.SerializeAndEncrypt(config);

        var existing = await dbContext.EnvironmentAuthConfigs
            .FirstOrDefaultAsync(e => e.EnvironmentId == target.Id, cancellationToken);

        if (existing != null)
        {
            existing.UpdateConfig(json);
            existing.SetModified(request.UserId);
        }
        else
        {
            existing = EnvironmentAuthConfig.Create(target.Id, json);
            existing.SetCreated(request.UserId);
            dbContext.EnvironmentAuthConfigs.Add(existing);
        }

        await dbContext.SaveChangesAsync(cancellationToken);

        // Secrets are masked in the result, as in SetEnvironmentAuth.
        var masked = serializer.MaskSecrets(config);
        return new EnvironmentAuthDto(
            existing.PublicId,
            target.PublicId,
            masked.Type,
            masked,
            existing.CreatedAt,
            existing.ModifiedAt,
            serializer.HasLiteralSecret(config));
    }
}
