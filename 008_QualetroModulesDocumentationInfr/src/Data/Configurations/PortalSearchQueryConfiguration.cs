/*
 * Maps PortalSearchQuery to the PortalSearchQueries table, with one row per documentation, search
 * term and date. ResultCount defaults to 0 and SearchCount to 1, so a freshly inserted row already
 * counts one search.
 */
using System.Linq.Expressions;
using Qualetro.Modules.Documentation.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Qualetro.Modules.Documentation.Infrastructure.Data.Configurations;

public class PortalSearchQueryConfiguration : IEntityTypeConfiguration<PortalSearchQuery>
{
	public void Configure(EntityTypeBuilder<PortalSearchQuery> builder)
	{
		builder.ToTable("PortalSearchQueries");

		builder.HasIndex(x => x.OrganizationId);

		builder.HasKey(q => q.Id);

		// Terms longer than 200 characters do not fit this column, and the column is also part of
		// the unique key below.
		builder.Property(q => q.SearchTerm)
			.HasMaxLength(200)
			.IsRequired();

		builder.Property(q => q.ResultCount)
			.IsRequired()
			.HasDefaultValue(0);

		builder.Property(q => q.SearchCount)
			.IsRequired()
			.HasDefaultValue(1);

		builder.Property(q => q.SearchDate)
			.IsRequired();

		// This unique index has no filter. A second row with the same documentation, term and date
		// is rejected by the database, so repeat searches on one date cannot be stored as new
		// rows.
		builder.HasIndex(q => new { q.DocumentationId, q.SearchTerm, q.SearchDate })
			.IsUnique()
			.HasDatabaseName("IX_PortalSearchQueries_Unique");

		builder.HasIndex(q => new { q.DocumentationId, q.SearchDate })
			.HasDatabaseName("IX_PortalSearchQueries_DocumentationId_SearchDate");

		builder.HasOne<Domain.Entities.Documentation>(q => q.Documentation)
			.WithMany()
			.HasForeignKey(q => q.DocumentationId)
			.OnDelete(DeleteBehavior.Cascade);
	}
}
