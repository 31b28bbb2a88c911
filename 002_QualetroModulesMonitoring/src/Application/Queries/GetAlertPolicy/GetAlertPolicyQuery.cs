/*
 * Requests a single alert policy by its public id, answered as an AlertPolicyDto.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Queries.GetAlertPolicy;

/// <summary>
/// Project access is checked through the alert policy that PolicyPublicId identifies, as no project
/// id is passed directly.
/// </summary>
[RequirePermission("monitoring:read")]
[RequireProjectAccessVia(ProjectScopedResource.AlertPolicy, "PolicyPublicId")]
public record GetAlertPolicyQuery(long OrganizationId, Guid PolicyPublicId)
    : ICommand<AlertPolicyDto>;
