using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Tenant-level (Organization) policy that governs deprecation rules for all specs/projects within the org.
/// Project-level toggles within these rules are stored in <see cref="DeprecationPolicy"/>.
/// One row per Organization.
/// </summary>
public class OrgDeprecationPolicy : AuditableEntity, ITenantEntity
{
    /// <summary>Long-format key used by ITenantEntity convention. Mirrors TenantId value.</summary>
    public long OrganizationId { get; private set; }

    /// <summary>Minimum number of days between announcement and sunset. Default 90.</summary>
    public int MinGracePeriodDays { get; private set; } = 90;

    /// <summary>Number of days in the sunset phase. Default 14.</summary>
    public int SunsetPhaseDays { get; private set; } = 14;

    /// <summary>Whether a migration guide must be attached before announcing. Default true.</summary>
    public bool RequireMigrationGuide { get; private set; } = true;

    /// <summary>Whether a successor endpoint/field must be designated before announcing. Default false.</summary>
    public bool RequireSuccessorLink { get; private set; }

    /// <summary>Whether deprecation announcements require explicit approval before enforcement. Default true.</summary>
    public bool RequireApproval { get; private set; } = true;

    /// <summary>Send notification when a new deprecation is announced. Default true.</summary>
    public bool NotifyOnAnnouncement { get; private set; } = true;

    /// <summary>Send reminders as the sunset date approaches. Default true.</summary>
    public bool SendSunsetReminders { get; private set; } = true;

    /// <summary>JSON array of reminder offsets in days before sunset. Default "[30,14,7,1]".</summary>
    public string ReminderDaysBeforeSunset { get; private set; } = "[30,14,7,1]";

    /// <summary>
    /// Private parameterless constructor leaves every property at its initializer; instances come
    /// from CreateDefault or materialization.
    /// </summary>
    private OrgDeprecationPolicy() { }

    /// <summary>
    /// Only OrganizationId is set here, so a new policy starts at 90 grace days, 14 sunset days and
    /// reminders "[30,14,7,1]".
    /// </summary>
    public static OrgDeprecationPolicy CreateDefault(long organizationId) =>
        new()
        {
            OrganizationId = organizationId,
        };

    public void Update(
        int? minGracePeriodDays = null,
        int? sunsetPhaseDays = null,
        bool? requireMigrationGuide = null,
        bool? requireSuccessorLink = null,
        bool? requireApproval = null,
        bool? notifyOnAnnouncement = null,
        bool? sendSunsetReminders = null,
        string? reminderDaysJson = null)
    {
        // Out-of-range values are clamped rather than rejected: 0 becomes 1 and 500 becomes 365.
        if (minGracePeriodDays.HasValue)
            MinGracePeriodDays = Math.Clamp(minGracePeriodDays.Value, 1, 365);
        // Sunset phase is clamped to 1..90, so a request for 120 is stored as 90.
        if (sunsetPhaseDays.HasValue)
            SunsetPhaseDays = Math.Clamp(sunsetPhaseDays.Value, 1, 90);
        if (requireMigrationGuide.HasValue)
            RequireMigrationGuide = requireMigrationGuide.Value;
        if (requireSuccessorLink.HasValue)
            RequireSuccessorLink = requireSuccessorLink.Value;
        if (requireApproval.HasValue)
            RequireApproval = requireApproval.Value;
        if (notifyOnAnnouncement.HasValue)
            NotifyOnAnnouncement = notifyOnAnnouncement.Value;
        if (sendSunsetReminders.HasValue)
            SendSunsetReminders = sendSunsetReminders.Value;
        // The reminder JSON is stored as given with no parsing or validation; an empty string
        // replaces the default.
        if (reminderDaysJson is not null)
            ReminderDaysBeforeSunset = reminderDaysJson;
    }

    /// <summary>
    /// Applies a named preset that sets governance strictness levels.
    /// Presets: "relaxed" (low friction), "standard" (recommended), "strict" (maximum governance).
    /// </summary>
    public void ApplyPreset(string preset)
    {
        // Matching ignores case, so "Strict" and "STRICT" select the same preset. A null preset
        // throws here before the switch.
        switch (preset.ToLowerInvariant())
        {
            // Presets touch only the five rule fields; notification flags and reminder offsets
            // keep their current values.
            case "relaxed":
                this.MinGracePeriodDays = 30;
                this.SunsetPhaseDays = 7;
                this.RequireMigrationGuide = false;
                this.RequireSuccessorLink = false;
                this.RequireApproval = false;
                break;
            // Standard matches the defaults of a fresh policy.
            case "standard":
                this.MinGracePeriodDays = 90;
                this.SunsetPhaseDays = 14;
                this.RequireMigrationGuide = true;
                this.RequireSuccessorLink = false;
                this.RequireApproval = true;
                break;
            case "strict":
                this.MinGracePeriodDays = 180;
                this.SunsetPhaseDays = 30;
                this.RequireMigrationGuide = true;
                this.RequireSuccessorLink = true;
                this.RequireApproval = true;
                break;
            // An unknown name throws before any field is written, so a failed call leaves the
            // policy unchanged.
            default:
                throw new ArgumentException($"Unknown preset '{preset}'. Valid presets: relaxed, standard, strict.", nameof(preset));
        }
    }
}
