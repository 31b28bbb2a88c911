/*
 * Maps header policy scopes to HeaderPolicyScopes. Their cascading link to the owning policy is
 * configured in HeaderPolicyConfiguration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data.Configurations;

public class HeaderPolicyScopeConfiguration : IEntityTypeConfiguration<HeaderPolicyScope>
{
    public void Configure(EntityTypeBuilder<HeaderPolicyScope> builder)
    {
        builder.ToTable("HeaderPolicyScopes");

        builder.HasKey(s => s.Id);

        builder.Property(s => s.ScopeType).IsRequired();
        // StatusCodeRange is capped at 10 characters.
        builder.Property(s => s.StatusCodeRange).HasMaxLength(10);

        builder.HasIndex(s => s.PublicId).IsUnique();
        builder.HasIndex(s => s.HeaderPolicyId);
    }
}
