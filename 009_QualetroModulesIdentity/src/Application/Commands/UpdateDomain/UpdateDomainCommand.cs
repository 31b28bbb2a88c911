/*
 * Request record that sets the SsoRequired flag on one organization domain, both addressed by
 * public id, yielding a VerifiedDomainDto.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.UpdateDomain;

/// <summary>
/// It is gated by the org:manage-security permission string.
/// </summary>
[RequirePermission("org:manage-security")]
public record UpdateDomainCommand(
    Guid OrganizationPublicId,
    Guid DomainPublicId,
    bool SsoRequired,
    long UserId
) : ICommand<VerifiedDomainDto>;
