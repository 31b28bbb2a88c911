/*
 * Command record naming an organization, a domain and a user by id, answered with a
 * VerifiedDomainDto.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Application.Commands.VerifyDomain;

/// <summary>
/// Unlike the logo upload, this record does not implement IOrgContextScoped.
/// </summary>
[RequirePermission("org:manage-security")]
public record VerifyDomainCommand(Guid OrganizationPublicId, Guid DomainPublicId, long UserId)
    : Shared.CQRS.ICommand<VerifiedDomainDto>;
