/*
 * Carries a request to attach the alert policy named by PolicyPublicId to a scope given as a
 * string, needing monitoring:write and Editor access on that policy's project, and yields an
 * AlertPolicyAssignmentDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.AssignAlertPolicy;

[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(ProjectScopedResource.AlertPolicy, "PolicyPublicId", TeamProjectRole.Editor)]
public record AssignAlertPolicyCommand(
    long OrganizationId,
    Guid PolicyPublicId,
    string Scope,
    Guid? MonitorId,
    Guid? EnvironmentId,
    Guid? ApiSpecId,
    long CreatorUserId) : ICommand<AlertPolicyAssignmentDto>;
