/*
 * Asks for one organization's API keys as a read-only list, carrying the requesting user's numeric
 * identifier.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetApiKeys;

[RequireOrgMembership]
public record GetApiKeysQuery(
    Guid OrganizationPublicId,
    long UserId
) : IQuery<IReadOnlyList<ApiKeyDto>>;
