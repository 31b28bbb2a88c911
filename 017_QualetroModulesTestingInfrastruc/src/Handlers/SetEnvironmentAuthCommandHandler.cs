/*
 * Creates or overwrites the authentication config of one project environment and returns a masked
 * view of it. The project is resolved within the caller's organization, then the environment
 * within that project. The incoming config is mapped, merged with any stored secrets, encrypted to
 * JSON and saved on the existing row or a new one. The result carries the masked config and
 * whether a literal secret is present.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Commands.SetEnvironmentAuth;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class SetEnvironmentAuthCommandHandler(
    TestingDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IAuthConfigSerializer serializer)
    : ICommandHandler<SetEnvironmentAuthCommand, EnvironmentAuthDto>
{
    public async Task<EnvironmentAuthDto> Handle(SetEnvironmentAuthCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Resolve the project's environment to its internal id; its PublicId is
        // returned on the result.
        var environment = await projectsDbContext.Environments
            .Where(e => e.PublicId == request.EnvironmentPublicId && e.ProjectId == projectId)
            .Select(e => new { e.Id, e.PublicId })
            .FirstOrDefaultAsync(cancellationToken);

        if (environment == null)
        {
            throw new NotFoundException("Environment not found.", "ENVIRONMENT_NOT_FOUND");
        }

        // This mapped config is what gets stored, so masked placeholders from the caller must be
        // replaced before it is serialized.
        var newConfig = AuthConfigMapper.MapToAuthConfig(request.Config);

        var existing = await dbContext.EnvironmentAuthConfigs
            .FirstOrDefaultAsync(e => e.EnvironmentId == environment.Id, cancellationToken);

        // Mutate-and-preserve: credentials arrive masked, so overlay any literal secret
        // the caller didn't change back onto the stored value before serializing.
        if (existing != null)
        {
            // Decrypting the stored JSON recovers the real secrets that UnmaskSecrets restores. On
            // a first save there is no stored config, so the mapped input is kept as sent.
            var stored = serializer.DeserializeAndDecrypt(existing.AuthConfigJson);
            newConfig = serializer.UnmaskSecrets(newConfig, stored);
        }

        var json = serializer.SerializeAndEncrypt(newConfig);

        // The update path keeps the existing row and its PublicId. Otherwise a new row is created
        // for the environment's internal id, with the requesting user recorded as creator.
        if (existing != null)
        {
            existing.UpdateConfig(json);
            existing.SetModified(request.UserId);
        }
        else
        {
            existing = EnvironmentAuthConfig.Create(environment.Id, json);
            existing.SetCreated(request.UserId);
            dbContext.EnvironmentAuthConfigs.Add(existing);
        }

        await dbContext.SaveChangesAsync(cancellationToken);

        // Only the response is masked. HasLiteralSecret is checked on the unmasked newConfig, not
        // on the masked copy.
        var masked = serializer.MaskSecrets(newConfig);
        return new EnvironmentAuthDto(
            existing.PublicId,
            environment.PublicId,
            masked.Type,
            masked,
            existing.CreatedAt,
            existing.ModifiedAt,
            serializer.HasLiteralSecret(newConfig));
    }
}
