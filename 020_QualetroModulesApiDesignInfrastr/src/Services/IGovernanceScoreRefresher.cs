/*
 * Takes a specification with its project, organization and acting user, and asynchronously
 * produces a GovernanceSnapshot for it.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public interface IGovernanceScoreRefresher
{
    Task<GovernanceSnapshot> RefreshAsync(
        ApiSpecification spec,
        long projectId,
        long organizationId,
        long? actorUserId,
        string actorUserName,
        CancellationToken cancellationToken = default);
}
