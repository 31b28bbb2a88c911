/*
 * Marks an organization's API key revoked after finding it by the key's public id and the
 * organization's public id together, then saves.
 */
using MediatR;

using Microsoft.EntityFrameworkCore;

using Qualetro.Modules.Identity.Application.Common.Interfaces;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Application.Commands.RevokeApiKey;

public sealed class RevokeApiKeyCommandHandler(IIdentityDbContext context) : IRequestHandler<RevokeApiKeyCommand>
{
    public async Task Handle(RevokeApiKeyCommand request, CancellationToken cancellationToken)
    {
        ApiKey? apiKey = await context.ApiKeys
            .FirstOrDefaultAsync(
                k => k.PublicId == request.ApiKeyPublicId
                    && k.Organization.PublicId == request.OrganizationPublicId,
                cancellationToken);

        // A key from another organization throws the same NotFoundException as an unknown id. An
        // already revoked key is still matched, so repeating the call succeeds.
        if (apiKey is null)
        {
            throw new NotFoundException(nameof(ApiKey), request.ApiKeyPublicId);
        }

        apiKey.IsRevoked = true;
        await context.SaveChangesAsync(cancellationToken);
    }
}
