/*
 * Defines how mock rules are stored in the MockRules table. It sets text limits, adds database
 * defaults for response and behaviour settings, and builds indexes for finding a server's rules,
 * fixtures, spec-derived rules and an organization's rules. Each default is applied by the
 * database when a row is inserted without that column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.MockServer.Domain.Entities;
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Configurations;

public class MockRuleConfiguration : IEntityTypeConfiguration<MockRule>
{
    public void Configure(EntityTypeBuilder<MockRule> builder)
    {
        builder.ToTable("MockRules");

        builder.HasKey(r => r.Id);

        builder.Property(r => r.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(r => r.Description)
            .HasMaxLength(2000);

        builder.Property(r => r.PathPattern)
            .IsRequired()
            .HasMaxLength(500);

        builder.Property(r => r.QueryPattern)
            .HasMaxLength(4000);

        builder.Property(r => r.HeadersPattern)
            .HasMaxLength(4000);

        builder.Property(r => r.ResponseContentType)
            .IsRequired()
            .HasMaxLength(200)
            .HasDefaultValue("application/json");

        builder.Property(r => r.ResponseHeaders)
            .HasMaxLength(4000);

        builder.Property(r => r.ResponseBody)
            .HasMaxLength(-1);

        builder.Property(r => r.Priority)
            .HasDefaultValue(100);

        builder.Property(r => r.IsActive)
            .HasDefaultValue(true);

        builder.Property(r => r.ResponseStatusCode)
            .HasDefaultValue(200);

        builder.Property(r => r.IsDynamic)
            .HasDefaultValue(false);

        // ResponseBodyMode and ErrorSimulation have no string conversion, so their enum values are
        // stored as numbers. Renumbering either enum would change the meaning of saved rows.
        builder.Property(r => r.ResponseBodyMode)
            .HasDefaultValue(ResponseBodyMode.Static);

        builder.Property(r => r.FixtureName)
            .HasMaxLength(200);

        builder.Property(r => r.FixturePipe)
            .HasMaxLength(500);

        // The index covers only rows that have a fixture name, so rules without a fixture add no
        // index entries. The bracketed column name in the filter is SQL Server syntax.
        builder.HasIndex(r => r.FixtureName)
            .HasFilter("[FixtureName] IS NOT NULL");

        builder.Property(r => r.ConditionalResponsesJson)
            .HasMaxLength(-1);

        builder.Property(r => r.ErrorSimulation)
            .HasDefaultValue(ErrorSimulationType.None);

        // This property, and the three others listed without settings below, keep EF Core's
        // conventional mapping; naming them only brings them into the model explicitly.
        builder.Property(r => r.ErrorSimulationProbability);

        builder.Property(r => r.RateLimitMaxRequests);

        builder.Property(r => r.RateLimitWindow);

        builder.Property(r => r.IsStateful)
            .HasDefaultValue(false);

        builder.Property(r => r.InitialStateJson)
            .HasMaxLength(-1);

        builder.Property(r => r.SourceSpecVersionId);

        builder.Property(r => r.IsStale)
            .HasDefaultValue(false);

        builder.Property(r => r.ResponseBodyUserModified)
            .HasDefaultValue(false);

        builder.HasIndex(r => r.PublicId)
            .IsUnique();

        // The columns go MockServerId first, then IsActive, then Priority, so a lookup of one
        // server's active rules can read them already ordered by priority.
        builder.HasIndex(r => new { r.MockServerId, r.IsActive, r.Priority });

        builder.HasIndex(r => r.SourceSpecVersionId);

        builder.HasIndex(r => r.OrganizationId);
    }
}
