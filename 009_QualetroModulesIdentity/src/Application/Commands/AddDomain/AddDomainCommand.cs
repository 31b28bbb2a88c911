/*
 * Declares the request to add a domain to an organization, yielding a VerifiedDomainDto, marked to
 * need org:manage-security and a matching organization context.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.AddDomain;

[RequirePermission("org:manage-security")]
[RequireOrgContextMatch]
public record AddDomainCommand(
    Guid OrganizationPublicId,
    string Domain,
    long UserId
) : ICommand<VerifiedDomainDto>, IOrgContextScoped;
