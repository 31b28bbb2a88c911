/*
 * Handles the command that replaces the scopes of an API key. It checks that the organization
 * exists and is not deleted. It loads the key with its scopes only if the key belongs to that
 * organization and is neither deleted nor revoked. Each requested scope becomes a permission
 * paired with an optional internal project id, and the whole list goes to the key before a single
 * save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UpdateApiKeyScopes;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class UpdateApiKeyScopesCommandHandler : ICommandHandler<UpdateApiKeyScopesCommand>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IProjectIdResolver _projectIdResolver;

    public UpdateApiKeyScopesCommandHandler(IdentityDbContext dbContext, IProjectIdResolver projectIdResolver)
    {
        _dbContext = dbContext;
        _projectIdResolver = projectIdResolver;
    }

    public async Task Handle(UpdateApiKeyScopesCommand request, CancellationToken cancellationToken)
    {
        var organization = await _dbContext.Organizations
            .FirstOrDefaultAsync(o => o.PublicId == request.OrganizationPublicId && !o.IsDeleted, cancellationToken);

        if (organization is null)
            throw new NotFoundException("Organization not found.", "ORGANIZATION_NOT_FOUND");

        // The key's existing scopes are loaded with it so they are in memory when SetScopes runs;
        // a revoked key is reported as not found.
        var apiKey = await _dbContext.ApiKeys
            .Include(k => k.Scopes)
            .FirstOrDefaultAsync(k => k.PublicId == request.ApiKeyPublicId
                                     && k.OrganizationId == organization.Id
                                     && !k.IsDeleted
                                     && !k.IsRevoked, cancellationToken);

        if (apiKey is null)
            throw new NotFoundException("API key not found.", "API_KEY_NOT_FOUND");

        var scopeTuples = new List<(string Permission, long? ParameterisedOn)>();
        // Scopes are processed in request order, and project ids are resolved one at a time; an
        // empty Scopes list yields an empty tuple list.
        foreach (var scopeInput in request.Scopes)
        {
            // A scope without a project public id keeps a null ParameterisedOn.
            long? parameterisedOn = null;
            if (scopeInput.ProjectPublicId.HasValue)
            {
                // The resolver receives the organization's internal id along with the project
                // public id. A null result raises PROJECT_NOT_FOUND before any scope change is
                // applied or saved.
                parameterisedOn = await _projectIdResolver.ResolveProjectIdAsync(
                    scopeInput.ProjectPublicId.Value,
                    organization.Id,
                    cancellationToken);
                if (!parameterisedOn.HasValue)
                    throw new NotFoundException($"Project {scopeInput.ProjectPublicId.Value} not found.", "PROJECT_NOT_FOUND");
            }
            scopeTuples.Add((scopeInput.Permission, parameterisedOn));
        }

        apiKey.SetScopes(scopeTuples);
        apiKey.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
