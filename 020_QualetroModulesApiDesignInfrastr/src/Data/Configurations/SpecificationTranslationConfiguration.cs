using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// EF configuration for <see cref="SpecificationTranslation"/>. One
/// (ApiSpecificationId, Locale) pair captures a single translated overlay.
/// Unique index ensures only one translation per locale per spec.
/// No FK to ApiSpecification.
/// </summary>
public class SpecificationTranslationConfiguration : IEntityTypeConfiguration<SpecificationTranslation>
{
    public void Configure(EntityTypeBuilder<SpecificationTranslation> builder)
    {
        builder.ToTable("SpecificationTranslations");
        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(e => e.Id);

        // Stored without a foreign key, so deleting a specification leaves its translations in
        // place and nothing checks the id exists.
        builder.Property(e => e.ApiSpecificationId)
            .IsRequired();

        // Ten characters holds tags like en or pt-BR; longer locale tags will not fit.
        builder.Property(e => e.Locale)
            .IsRequired()
            .HasMaxLength(10);

        builder.Property(e => e.SourceLocale)
            .IsRequired()
            .HasMaxLength(10);

        builder.Property(e => e.TranslatedContentJson)
            .IsRequired()
            .HasColumnType("nvarchar(max)");

        builder.Property(e => e.ItemCount)
            .IsRequired();

        builder.Property(e => e.TranslatedAt)
            .IsRequired();

        // One row per locale per spec; saving a second translation for the same pair fails, so
        // re-translation must update the existing row.
        builder.HasIndex(e => new { e.ApiSpecificationId, e.Locale })
            .IsUnique();

        builder.HasIndex(e => e.PublicId)
            .IsUnique();
    }
}
