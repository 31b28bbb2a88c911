/*
 * Maps the PortalPageView entity to the PortalPageViews table with EF Core's fluent API. It sets
 * the key, makes the two counters required with a default of 0, caps the endpoint columns, and
 * adds indexes and three optional relationships. The two filtered unique indexes key a row either
 * by a doc page or by an API endpoint, together with the view date.
 */
using System.Linq.Expressions;
using Qualetro.Modules.Documentation.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class PortalPageViewConfiguration : IEntityTypeConfiguration<PortalPageView>
{
	public void Configure(EntityTypeBuilder<PortalPageView> builder)
	{
		builder.ToTable("PortalPageViews");

		builder.HasIndex(x => x.OrganizationId);

		builder.HasKey(v => v.Id);

		builder.Property(v => v.ViewDate).IsRequired();

		builder.Property(v => v.ViewCount)
			.IsRequired()
			.HasDefaultValue(0);

		builder.Property(v => v.UniqueVisitors)
			.IsRequired()
			.HasDefaultValue(0);

		// Ten characters bounds the method name, and it also bounds that column's part of the API
		// unique index below.
		builder.Property(v => v.EndpointMethod)
			.HasMaxLength(10);

		builder.Property(v => v.EndpointPath)
			.HasMaxLength(512);

		// The filter uses SQL Server bracket quoting and leaves out rows with no page, such as
		// API-endpoint views. Among page rows, only one may exist per page per ViewDate.
		builder.HasIndex(v => new { v.DocPageId, v.ViewDate })
			.IsUnique()
			.HasDatabaseName("IX_PortalPageViews_DocPageId_ViewDate")
			.HasFilter("[DocPageId] IS NOT NULL");

		// Only one row may exist per snapshot, method, path and date, counting just the rows that
		// have a snapshot.
		builder.HasIndex(v => new { v.ApiSpecSnapshotId, v.EndpointMethod, v.EndpointPath, v.ViewDate })
			.IsUnique()
			.HasDatabaseName("IX_PortalPageViews_ApiTarget_ViewDate")
			.HasFilter("[ApiSpecSnapshotId] IS NOT NULL");

		builder.HasIndex(v => new { v.DocumentationId, v.ViewDate })
			.HasDatabaseName("IX_PortalPageViews_DocumentationId_ViewDate");

		// Deleting a DocPage removes its view rows. The snapshot and documentation links below use
		// NoAction, so the database does not cascade those deletes.
		builder.HasOne<DocPage>(v => v.DocPage)
			.WithMany()
			.HasForeignKey(v => v.DocPageId)
			.OnDelete(DeleteBehavior.Cascade);

		builder.HasOne<ApiSpecSnapshot>(v => v.ApiSpecSnapshot)
			.WithMany()
			.HasForeignKey(v => v.ApiSpecSnapshotId)
			.OnDelete(DeleteBehavior.NoAction);

		builder.HasOne<Domain.Entities.Documentation>(v => v.Documentation)
			.WithMany()
			.HasForeignKey(v => v.DocumentationId)
			.OnDelete(DeleteBehavior.NoAction);
	}
}
