/*
 * Carries a request to remove one alert policy assignment, identified by AssignmentPublicId within
 * OrganizationId, and returns no value.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.UnassignAlertPolicy;

[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(
    resource: ProjectScopedResource.AlertPolicyAssignment,
    idProperty: "AssignmentPublicId",
    minimumRole: TeamProjectRole.Editor)]
public record UnassignAlertPolicyCommand(
    long OrganizationId,
    Guid AssignmentPublicId
) : ICommand;
