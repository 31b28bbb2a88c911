/*
 * Maps API endpoints to the Endpoints table. Parameters, request body and responses hang off each
 * endpoint and are deleted with it. Endpoints link to a spec version, branch and folder, and each
 * of these links reacts differently when its target is deleted. Most lookup indexes are filtered
 * on IsDeleted = 0, so soft-deleted rows stay out of them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class EndpointConfiguration : IEntityTypeConfiguration<Endpoint>
{
    public void Configure(EntityTypeBuilder<Endpoint> builder)
    {
        builder.ToTable("Endpoints");

        builder.HasIndex(x => x.OrganizationId);
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Path)
            .IsRequired()
            .HasMaxLength(500);

        builder.Property(e => e.Method)
            .IsRequired();

        builder.Property(e => e.Summary)
            .HasMaxLength(500);

        // Description and InternalNotes are unbounded nvarchar(max), while Summary, OperationId
        // and Tags carry fixed caps.
        builder.Property(e => e.Description)
            .HasColumnType("nvarchar(max)");

        builder.Property(e => e.OperationId)
            .HasMaxLength(200);

        builder.Property(e => e.Tags)
            .HasMaxLength(1000);
        
        builder.Property(e => e.InternalNotes)
            .HasColumnType("nvarchar(max)");

        builder.HasIndex(e => e.PublicId).IsUnique();
        builder.HasIndex(e => e.ApiSpecificationId);
        builder.HasIndex(e => e.SpecVersionId);
        builder.HasIndex(e => new { e.ApiSpecificationId, e.SpecVersionId });
        // Allows one live endpoint per spec, version, branch, Path and Method. The IsDeleted
        // filter drops soft-deleted rows from the check, so a deleted GET on a path can be
        // re-created in the same scope.
        builder.HasIndex(e => new { e.ApiSpecificationId, e.SpecVersionId, e.BranchId, e.Path, e.Method })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Branching indexes
        builder.HasIndex(e => e.BranchId);
        builder.HasIndex(e => e.SourceEntityId);

        // SpecBranch FK
        builder.HasOne<SpecBranch>()
            .WithMany()
            .HasForeignKey(e => e.BranchId)
            .OnDelete(DeleteBehavior.NoAction);

        // NoAction on the branch and folder links makes the database reject deleting a branch or
        // folder that endpoint rows still reference. Deleting a SpecVersion instead clears
        // SpecVersionId on its endpoints.
        builder.HasOne<SpecVersion>()
            .WithMany()
            .HasForeignKey(e => e.SpecVersionId)
            .OnDelete(DeleteBehavior.SetNull);
        
        // Children — cascade
        builder.HasMany(e => e.Parameters)
            .WithOne()
            .HasForeignKey(p => p.EndpointId)
            .OnDelete(DeleteBehavior.Cascade);

        // Request body — cascade
        builder.HasOne(e => e.RequestBody)
            .WithOne()
            .HasForeignKey<EndpointRequestBody>(rb => rb.EndpointId)
            .OnDelete(DeleteBehavior.Cascade);

        // Responses are deleted with their endpoint row, as parameters and the request body are.
        // For the one-to-one body EF also makes EndpointRequestBody.EndpointId unique, so an
        // endpoint has at most one body.
        builder.HasMany(e => e.Responses)
            .WithOne()
            .HasForeignKey(r => r.EndpointId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasIndex(e => e.CreatedAt);

        // Like the composite index below, this one holds only rows with IsDeleted = 0. SQL Server
        // uses it only for queries that carry a matching predicate.
        builder.HasIndex(e => e.Method)
            .HasFilter("[IsDeleted] = 0");

        // Composite index for common query: "all active endpoints for this spec+branch"
        builder.HasIndex(e => new { e.ApiSpecificationId, e.BranchId })
            .HasFilter("[IsDeleted] = 0")
            .HasDatabaseName("IX_Endpoints_ApiSpec_Branch_Active");

        // Folder FK
        builder.HasIndex(e => e.FolderId);

        // Only this link exposes a collection on its principal, Folder.Endpoints.
        builder.HasOne<Folder>()
            .WithMany(f => f.Endpoints)
            .HasForeignKey(e => e.FolderId)
            .OnDelete(DeleteBehavior.NoAction);
    }
}
