using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetAlertPolicyAssignments;

/// <summary>
/// Lists the assignments for a project's alert policies.
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetAlertPolicyAssignmentsQuery(
    long OrganizationId,
    Guid ProjectPublicId)
    : ICommand<IReadOnlyList<AlertPolicyAssignmentDto>>,
      IProjectScoped;
