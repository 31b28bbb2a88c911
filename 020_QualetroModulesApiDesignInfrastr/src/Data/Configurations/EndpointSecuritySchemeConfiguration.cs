/*
 * Maps EndpointSecurityScheme, a link row binding one endpoint to one security scheme component,
 * to the EndpointSecuritySchemes table, with Scopes stored as text of up to 4000 characters.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class EndpointSecuritySchemeConfiguration : IEntityTypeConfiguration<EndpointSecurityScheme>
{
    public void Configure(EntityTypeBuilder<EndpointSecurityScheme> builder)
    {
        builder.ToTable("EndpointSecuritySchemes");
        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(es => es.Id);

        builder.Property(es => es.Scopes)
            .HasMaxLength(4000);

        // A specific endpoint may only reference each component once
        // (e.g. can't bind the same scheme twice). Unique keyed off
        // the composite (EndpointId, SecuritySchemeComponentId).
        builder.HasIndex(es => es.PublicId).IsUnique();
        // Because of the IsDeleted = 0 filter, a soft-deleted binding does not stop the same
        // component from being bound to that endpoint again.
        builder.HasIndex(es => new { es.EndpointId, es.SecuritySchemeComponentId })
            .IsUnique()
            .HasFilter("[IsDeleted] = 0");

        // Hard-deleting either the endpoint or the component removes its binding rows. The
        // endpoint side also fills Endpoint.SecuritySchemes.
        builder.HasOne<Endpoint>()
            .WithMany(e => e.SecuritySchemes)
            .HasForeignKey(es => es.EndpointId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(es => es.SecuritySchemeComponent)
            .WithMany()
            .HasForeignKey(es => es.SecuritySchemeComponentId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(es => es.BranchId);
    }
}
