using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetOrgDefaultVersioningStrategy;

/// <summary>
/// Returns the org's current default index versioning strategy.
/// Requires org membership.
/// </summary>
[RequireOrgMembership]
public record GetOrgDefaultVersioningStrategyQuery(
    long OrganizationId,
    long UserId) : IQuery<string>;
