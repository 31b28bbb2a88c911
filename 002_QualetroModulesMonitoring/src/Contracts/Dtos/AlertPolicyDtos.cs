/*
 * Immutable records for alert policies, where each policy embeds its rules as a read-only list of
 * rule records.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// The rule's condition and its notification channels are carried as raw JSON strings.
/// </summary>
public record AlertPolicyRuleDto(
    Guid Id,
    string AlertType,
    string ConditionJson,
    int CooldownMinutes,
    string NotificationChannelsJson,
    bool IsEnabled);

public record AlertPolicyDto(
    Guid Id,
    string Name,
    string? Description,
    bool IsEnabled,
    bool IsDefault,
    IReadOnlyList<AlertPolicyRuleDto> Rules,
    int AssignmentCount,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
