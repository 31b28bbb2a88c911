using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetDeprecationPolicy;

/// <summary>DTO for deprecation policy.</summary>
public record DeprecationPolicyDto(
    int MinGracePeriodDays,
    int SunsetPhaseDays,
    bool RequireMigrationGuide,
    bool RequireSuccessorLink,
    bool RequireApproval,
    bool NotifyOnAnnouncement,
    bool SendSunsetReminders,
    string ReminderDaysBeforeSunset);

/// <summary>Query to get the deprecation policy for an organization.</summary>
[Qualetro.Shared.Authorization.RequireOrgMembership]
public record GetDeprecationPolicyQuery(
    long OrganizationId) : IQuery<DeprecationPolicyDto>;
