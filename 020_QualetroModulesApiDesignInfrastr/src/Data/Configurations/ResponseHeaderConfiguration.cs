/*
 * Maps the ResponseHeader entity to the ResponseHeaders table for EF Core, with column limits,
 * lookup indexes and three foreign keys. A header can be linked to an endpoint response and to a
 * response component, and can point at a reusable header component.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class ResponseHeaderConfiguration : IEntityTypeConfiguration<ResponseHeader>
{
    public void Configure(EntityTypeBuilder<ResponseHeader> builder)
    {
        builder.ToTable("ResponseHeaders");

        builder.HasIndex(x => x.OrganizationId);

        builder.HasKey(rh => rh.Id);

        builder.Property(rh => rh.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(rh => rh.Description)
            .HasMaxLength(2000);

        builder.Property(rh => rh.SchemaType)
            .IsRequired();

        builder.Property(rh => rh.SchemaFormat)
            .HasMaxLength(50);

        builder.Property(rh => rh.Example)
            .HasMaxLength(1000);

        builder.HasIndex(rh => rh.PublicId).IsUnique();
        builder.HasIndex(rh => rh.EndpointResponseId);
        builder.HasIndex(rh => rh.ResponseComponentId);
        builder.HasIndex(rh => rh.HeaderComponentId);

        // Deleting an endpoint response or a response component also deletes the headers linked to
        // it through these cascades.
        builder.HasOne(rh => rh.EndpointResponse)
            .WithMany(er => er.ResponseHeaders)
            .HasForeignKey(rh => rh.EndpointResponseId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(rh => rh.ResponseComponent)
            .WithMany(rc => rc.ResponseHeaders)
            .HasForeignKey(rh => rh.ResponseComponentId)
            .OnDelete(DeleteBehavior.Cascade);

        // SetNull keeps the header row when its header component is deleted and only clears
        // HeaderComponentId, so that column must be nullable. WithMany() with no argument gives
        // the component no collection of headers.
        builder.HasOne(rh => rh.HeaderComponent)
            .WithMany()
            .HasForeignKey(rh => rh.HeaderComponentId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
