/*
 * Maps PortalPreview to the PortalPreviews table. Status is stored as enum name text, the path and
 * error columns get their sizes, and an index on DocumentationId and Status supports lookups by
 * documentation and state.
 */
using System.Linq.Expressions;
using Qualetro.Modules.Documentation.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class PortalPreviewConfiguration : IEntityTypeConfiguration<PortalPreview>
{
	public void Configure(EntityTypeBuilder<PortalPreview> builder)
	{
		builder.ToTable("PortalPreviews");

		builder.HasIndex(x => x.OrganizationId);

		builder.HasKey(p => p.Id);

		// HasConversion<string> stores the enum member name. Renaming a member therefore changes
		// the stored value, and every name must fit in 20 characters.
		builder.Property(p => p.Status)
			.HasConversion<string>()
			.HasMaxLength(20)
			.IsRequired();

		builder.Property(p => p.PreviewPath)
			.HasMaxLength(500);

		builder.Property(p => p.ErrorMessage)
			.HasColumnType("nvarchar(max)");

		builder.HasIndex(p => new { p.DocumentationId, p.Status })
			.HasDatabaseName("IX_PortalPreviews_DocumentationId_Status");

		// Previews are deleted with their documentation, but deleting a DocVersion does not
		// cascade to them.
		builder.HasOne<Domain.Entities.Documentation>(p => p.Documentation)
			.WithMany()
			.HasForeignKey(p => p.DocumentationId)
			.OnDelete(DeleteBehavior.Cascade);

		builder.HasOne<DocVersion>(p => p.DocVersion)
			.WithMany()
			.HasForeignKey(p => p.DocVersionId)
			.OnDelete(DeleteBehavior.NoAction);
	}
}
