/*
 * Maps OrgDocTemplate to the OrgDocTemplates table, limiting text lengths, storing PageType as its
 * enum name, and indexing templates by organization and page type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class OrgDocTemplateConfiguration : IEntityTypeConfiguration<OrgDocTemplate>
{
    public void Configure(EntityTypeBuilder<OrgDocTemplate> builder)
    {
        builder.ToTable("OrgDocTemplates");
        builder.HasKey(t => t.Id);
        builder.Property(t => t.Name).IsRequired().HasMaxLength(128);
        builder.Property(t => t.Description).HasMaxLength(512);
        builder.Property(t => t.Content).HasColumnType("nvarchar(max)");
        builder.Property(t => t.PageType).HasConversion<string>().HasMaxLength(20).IsRequired();

        builder.HasIndex(t => t.OrganizationId).HasDatabaseName("IX_OrgDocTemplates_OrganizationId");
        builder.HasIndex(t => new { t.OrganizationId, t.PageType })
            .HasDatabaseName("IX_OrgDocTemplates_OrgId_PageType");
        // Template names are unique per organization and page type only among rows whose IsDeleted
        // is 0, so a soft-deleted template's name can be reused, and the same name under another
        // page type is allowed.
        builder.HasIndex(t => new { t.OrganizationId, t.PageType, t.Name })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0")
            .HasDatabaseName("IX_OrgDocTemplates_OrgId_PageType_Name");
    }
}
