using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.DeleteAlertPolicy;

/// <summary>
/// Deletes an alert policy.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.AlertPolicy, nameof(PolicyPublicId))]
public record DeleteAlertPolicyCommand(
    long OrganizationId,
    Guid PolicyPublicId) : ICommand;
