/*
 * Carries an organization's deprecation policy settings as nullable values, so each can be given
 * or left null; handling it returns no result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateDeprecationPolicy;

/// <summary>
/// Only callers with the org:manage-governance permission may send it; ReminderDaysJson stays a raw
/// string here.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateDeprecationPolicyCommand(
    long OrganizationId,
    int? MinGracePeriodDays,
    int? SunsetPhaseDays,
    bool? RequireMigrationGuide,
    bool? RequireSuccessorLink,
    bool? RequireApproval,
    bool? NotifyOnAnnouncement,
    bool? SendSunsetReminders,
    string? ReminderDaysJson,
    string? ApplyPreset) : ICommand;
