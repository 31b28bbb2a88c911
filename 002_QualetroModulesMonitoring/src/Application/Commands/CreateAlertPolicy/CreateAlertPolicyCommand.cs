using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Monitoring.Application.Commands.CreateAlertPolicy;

/// <summary>
/// Creates an alert policy at the project level, made up of one or more
/// alert rules.
/// </summary>
[RequirePermission("monitoring:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateAlertPolicyCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string? Description,
    IReadOnlyList<CreateAlertPolicyRuleItem> Rules,
    long CreatorUserId)
    : ICommand<AlertPolicyDto>, IProjectScoped;

/// <summary>A single rule inside a <see cref="CreateAlertPolicyCommand"/>.</summary>
public record CreateAlertPolicyRuleItem(
    string AlertType,
    string ConditionJson,
    int CooldownMinutes = 30,
    string? NotificationChannelsJson = null);
