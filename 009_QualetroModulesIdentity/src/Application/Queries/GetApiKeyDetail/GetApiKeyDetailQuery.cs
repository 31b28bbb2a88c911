/*
 * Asks for one API key's detail, addressed by organization and key public identifiers, plus the
 * requesting user's numeric identifier.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetApiKeyDetail;

[RequireOrgMembership]
public record GetApiKeyDetailQuery(
    Guid OrganizationPublicId,
    Guid ApiKeyPublicId,
    long UserId
) : IQuery<ApiKeyDetailDto>;
