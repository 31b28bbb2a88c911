using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

/// <summary>
/// Configuração da entidade SpecVersion
/// </summary>
public class SpecVersionConfiguration : IEntityTypeConfiguration<SpecVersion>
{
    /// <summary>
    /// Versions are unique per spec by number and by alias, but the filters skip soft-deleted rows,
    /// so a deleted version's number or alias can be reused.
    /// </summary>
    public void Configure(EntityTypeBuilder<SpecVersion> builder)
    {
        // Changelog and OpenApiSnapshot use nvarchar(max) and the filters use bracketed names,
        // which ties this mapping to SQL Server.
        builder.ToTable("SpecVersions");

        // Índice por OrganizationId
        builder.HasIndex(x => x.OrganizationId);

        // Chave primária
        builder.HasKey(v => v.Id);

        // VersionNumber - obrigatório
        builder.Property(v => v.VersionNumber)
            .IsRequired()
            .HasMaxLength(50);

        // Status - obrigatório
        builder.Property(v => v.Status)
            .IsRequired();

        // ReleaseNotes
        builder.Property(v => v.ReleaseNotes)
            .HasMaxLength(4000);

        // Changelog
        builder.Property(v => v.Changelog)
            .HasColumnType("nvarchar(max)");

        // OpenApiSnapshot
        builder.Property(v => v.OpenApiSnapshot)
            .HasColumnType("nvarchar(max)");

        // PublishTarget - nullable, armazenado como int
        builder.Property(v => v.PublishTarget)
            .HasConversion<int?>();

        // Alias - opcional, max 50 caracteres
        builder.Property(v => v.Alias)
            .HasMaxLength(50);

        // SunsetAt - nullable DateTime
        builder.Property(v => v.SunsetAt);

        // Índice único para PublicId
        builder.HasIndex(v => v.PublicId)
            .IsUnique();

        // Índice para ApiSpecificationId
        builder.HasIndex(v => v.ApiSpecificationId);

        // Índice único filtrado para (ApiSpecificationId, VersionNumber) ignorando soft-deleted
        builder.HasIndex(v => new { v.ApiSpecificationId, v.VersionNumber })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Índice único filtrado para (ApiSpecificationId, Alias) ignorando Alias nulo e soft-deleted
        builder.HasIndex(v => new { v.ApiSpecificationId, v.Alias })
            .IsUnique()
            .HasFilter("[Alias] IS NOT NULL AND [IsDeleted] = 0");

        // Relacionamento com ApiSpecification
        builder.HasOne<ApiSpecification>()
            .WithMany()
            .HasForeignKey(v => v.ApiSpecificationId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
