using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Qualetro.Modules.Security.Domain.Services;

/// <summary>
/// Domain service for computing a project's live 0-100 security score.
/// </summary>
public interface ISecurityScoreService
{
    Task<SecurityScoreResult> CalculateAsync(long projectId, CancellationToken ct = default);
    /// <summary>
    /// Batch form keyed by project id, for scoring many projects in one call.
    /// </summary>
    Task<IReadOnlyDictionary<long, SecurityScoreResult>> CalculateForProjectsAsync(
        IReadOnlyCollection<long> projectIds, CancellationToken ct = default);
}
