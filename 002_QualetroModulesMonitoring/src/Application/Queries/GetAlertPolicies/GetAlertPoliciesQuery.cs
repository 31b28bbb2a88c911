/*
 * Requests one project's alert policies within an organization, answered as an AlertPolicyListDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetAlertPolicies;

/// <summary>
/// Callers need the monitoring:read permission and Viewer access to the project.
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetAlertPoliciesQuery(long OrganizationId, Guid ProjectPublicId)
    : ICommand<AlertPolicyListDto>,
      IProjectScoped;
