using MediatR;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.RevokeApiKey;

/// <summary>
/// Revokes a previously-issued API key owned by the named organization. The
/// handler filters on the supplied <see cref="OrganizationPublicId"/> so a member of
/// one organization cannot revoke another organization's keys.
/// </summary>
[RequireOrgMembership]
public record RevokeApiKeyCommand(
    Guid OrganizationPublicId,
    Guid ApiKeyPublicId,
    long UserId) : ICommand;
