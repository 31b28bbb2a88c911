/*
 * Carries new values for an alert policy's name, description, enabled flag and rules, reusing the
 * create command's rule item type, and yields an AlertPolicyDto.
 */
using Qualetro.Modules.Monitoring.Application.Commands.CreateAlertPolicy;
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.UpdateAlertPolicy;

/// <summary>
/// The project checked for Editor access is found through PolicyPublicId.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccessVia(
    resource: ProjectScopedResource.AlertPolicy,
    idProperty: "PolicyPublicId",
    minimumRole: TeamProjectRole.Editor)]
public record UpdateAlertPolicyCommand(
    long OrganizationId,
    Guid PolicyPublicId,
    string Name,
    string Description,
    bool IsEnabled,
    IReadOnlyList<CreateAlertPolicyRuleItem> Rules,
    long ModifierUserId
) : ICommand<AlertPolicyDto>;
