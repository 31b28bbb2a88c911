using Qualetro.Modules.Projects.Contracts.Dtos;

namespace Qualetro.Modules.Projects.Application.Services;

/// <summary>
/// Merges variables across scopes; the priority order is organization, project, environment, then
/// personal.
/// </summary>
public interface IVariableResolutionService
{
    /// <summary>
    /// Merges organization, project, environment, and personal variables in priority order.
    /// Higher-priority scope overrides lower. Secret values are tracked; pass includeSecrets=true to return plaintext.
    /// </summary>
    Task<ResolvedVariableSetDto> ResolveAsync(
        long projectId,
        long environmentId,
        long? userId,
        bool includeSecrets = false,
        CancellationToken cancellationToken = default);
}
