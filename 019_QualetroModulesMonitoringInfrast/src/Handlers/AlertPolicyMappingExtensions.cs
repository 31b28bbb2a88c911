/*
 * Maps alert policies and their rules to DTOs, taking the assignment count from the caller instead
 * of from the policy.
 */
using Qualetro.Modules.Monitoring.Contracts.Dtos;
using Qualetro.Modules.Monitoring.Domain.Entities;

namespace Qualetro.Modules.Monitoring.Infrastructure.Handlers;

internal static class AlertPolicyMappingExtensions
{
    public static AlertPolicyDto ToDto(this AlertPolicy policy, int assignmentCount) => new(
        policy.PublicId,
        policy.Name,
        policy.Description,
        policy.IsEnabled,
        policy.IsDefault,
        policy.Rules.Select(r => r.ToDto()).ToList(),
        assignmentCount,
        policy.CreatedAt,
        policy.ModifiedAt);

    public static AlertPolicyRuleDto ToDto(this AlertPolicyRule rule) => new(
        rule.PublicId,
        System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(rule.AlertType.ToString()),
        rule.ConditionJson,
        rule.CooldownMinutes,
        rule.NotificationChannelsJson,
        rule.IsEnabled);
}
