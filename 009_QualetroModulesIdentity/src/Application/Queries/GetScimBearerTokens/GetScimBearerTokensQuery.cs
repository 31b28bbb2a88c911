using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetScimBearerTokens;

/// <summary>
/// Returns all SCIM bearer tokens for an organisation.
/// Requires org:manage-security permission.
/// </summary>
[RequirePermission("org:manage-security")]
public record GetScimBearerTokensQuery(
    Guid OrganizationPublicId,
    long UserId) : IQuery<IReadOnlyList<ScimBearerTokenDto>>;
