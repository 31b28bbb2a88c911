/*
 * Maps OrgDeprecationPolicy to the OrgDeprecationPolicies table. The unique OrganizationId index
 * allows one row per organization, and the grace, sunset, requirement, notification and reminder
 * settings are all required.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class OrgDeprecationPolicyConfiguration : IEntityTypeConfiguration<OrgDeprecationPolicy>
{
    public void Configure(EntityTypeBuilder<OrgDeprecationPolicy> builder)
    {
        builder.ToTable("OrgDeprecationPolicies");
        builder.HasKey(p => p.Id);
        builder.HasIndex(p => p.PublicId).IsUnique();
        builder.HasIndex(p => p.OrganizationId).IsUnique();
        builder.Property(p => p.MinGracePeriodDays).IsRequired();
        builder.Property(p => p.SunsetPhaseDays).IsRequired();
        builder.Property(p => p.RequireMigrationGuide).IsRequired();
        builder.Property(p => p.RequireSuccessorLink).IsRequired();
        builder.Property(p => p.RequireApproval).IsRequired();
        builder.Property(p => p.NotifyOnAnnouncement).IsRequired();
        builder.Property(p => p.SendSunsetReminders).IsRequired();
        // HasMaxLength(200) limits the column width of ReminderDaysBeforeSunset when it is stored
        // as text, so its stored form must fit within 200 characters.
        builder.Property(p => p.ReminderDaysBeforeSunset).IsRequired().HasMaxLength(200);
    }
}
