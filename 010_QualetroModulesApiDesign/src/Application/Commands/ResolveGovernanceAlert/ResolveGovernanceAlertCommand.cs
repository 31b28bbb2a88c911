using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ResolveGovernanceAlert;

/// <summary>
/// Marks a governance alert as resolved, setting ResolvedAt and ResolvedByUserId.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccessVia(ProjectScopedResource.GovernanceAlert, "AlertPublicId", TeamProjectRole.Editor)]
public record ResolveGovernanceAlertCommand(
    long OrganizationId,
    Guid AlertPublicId,
    long ResolvedByUserId) : ICommand;
