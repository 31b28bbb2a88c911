using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Shared.Data;

/// <summary>
/// Base context that applies auditing, soft deletion, tenant stamping, UTC date
/// conversion and the global soft-delete/tenant/branch query filters.
/// </summary>
public abstract class AuditableDbContext : DbContext, IDbContext
{
    /// <summary>
    /// Read at model-build time to decide which filters exist and at query time for the
    /// organization id, so the context's model shape depends on whether this is null.
    /// </summary>
    private readonly ITenantContext? _tenant;

    /// <summary>
    /// Supplies the current organization for the tenant query filter and the
    /// <see cref="ITenantEntity.OrganizationId"/> stamp.
    /// <para>
    /// <c>null</c> keeps parameterless construction for design-time/migration/test use,
    /// where no tenant is in scope and both behaviours are inert.
    /// </para>
    /// </summary>
    protected AuditableDbContext(DbContextOptions options, ITenantContext? tenant = null) : base(options)
    {
        _tenant = tenant;
    }

    /// <summary>
    /// True for any context wired with an <see cref="ITenantContext"/>. A context
    /// constructed without one yields <c>false</c> and gets no tenant filters.
    /// </summary>
    internal bool IsTenantFilterActive => _tenant != null;

    /// <summary>
    /// The current organization for filter expressions. Resolves to null for
    /// contexts without a tenant context.
    /// </summary>
    protected long? FilterOrganizationId => _tenant?.CurrentOrganizationId;

    /// <summary>
    /// The cross-tenant escape hatch, runtime-evaluated on every query exactly like
    /// <see cref="FilterOrganizationId"/>.
    /// </summary>
    protected bool FilterSuppressed => TenantFilterSuppression.IsSuppressed;

    // The filter helpers below are looked up via reflection and instantiated per
    // entity type at model-build time.
    private static readonly System.Reflection.MethodInfo SoftDeleteFilterMethod =
        typeof(AuditableDbContext).GetMethod(nameof(SoftDeleteFilter),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    /// <summary>
    /// The GetMethod calls rely on the helper names staying unique and non-public instance methods;
    /// a renamed or overloaded helper makes the null-forgiving lookup fail at type initialization.
    /// </summary>
    private static readonly System.Reflection.MethodInfo TenantFilterMethod =
        typeof(AuditableDbContext).GetMethod(nameof(TenantFilter),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    private static readonly System.Reflection.MethodInfo SoftDeleteAndTenantFilterMethod =
        typeof(AuditableDbContext).GetMethod(nameof(SoftDeleteAndTenantFilter),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    private static readonly System.Reflection.MethodInfo NullableTenantFilterMethod =
        typeof(AuditableDbContext).GetMethod(nameof(NullableTenantFilter),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    private static readonly System.Reflection.MethodInfo SoftDeleteAndNullableTenantFilterMethod =
        typeof(AuditableDbContext).GetMethod(nameof(SoftDeleteAndNullableTenantFilter),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    private static readonly System.Reflection.MethodInfo BranchFilterMethod =
        typeof(AuditableDbContext).GetMethod(nameof(BranchFilter),
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;

    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Soft deletes run before tenant stamping, and none of these steps turns an entry into
        // Added, so stamping sees only genuine inserts.
        ProcessAuditableEntities();
        ProcessSoftDeletableEntities();
        ProcessTenantEntities();

        return await base.SaveChangesAsync(cancellationToken);
    }

    public override int SaveChanges()
    {
        ProcessAuditableEntities();
        ProcessSoftDeletableEntities();
        ProcessTenantEntities();

        return base.SaveChanges();
    }

    // Conventions (not per-property mappings) so the UTC conversion also covers
    // entities that do NOT derive from AuditableEntity.
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        // On read, values get Kind set to Utc with no shift; writes pass through as given, so a
        // Local value is stored with its local clock time.
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        configurationBuilder.Properties<DateTime?>().HaveConversion<NullableUtcDateTimeConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);

        ApplyEntityBaseConfiguration(modelBuilder);
        ApplyGlobalFilters(modelBuilder);
    }

    /// <summary>
    /// Configures <see cref="IEntity"/> shared contracts: Id as DB Identity, unique index
    /// on PublicId, and rowversion concurrency token for <see cref="IConcurrent"/>.
    /// </summary>
    protected virtual void ApplyEntityBaseConfiguration(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Applies to every entity implementing IEntity, including those configured elsewhere,
            // so a PublicId duplicate fails at the database with error 2601.
            if (typeof(IEntity).IsAssignableFrom(entityType.ClrType))
            {
                modelBuilder.Entity(entityType.ClrType)
                    .Property(nameof(IEntity.Id))
                    .ValueGeneratedOnAdd();

                // Unique index on PublicId allows efficient lookups when exposing
                // entities via API endpoints.
                modelBuilder.Entity(entityType.ClrType)
                    .HasIndex(nameof(IEntity.PublicId))
                    .IsUnique();
            }

            if (typeof(IConcurrent).IsAssignableFrom(entityType.ClrType))
            {
                modelBuilder.Entity(entityType.ClrType)
                    .Property(nameof(IConcurrent.RowVersion))
                    .IsRowVersion();
            }
        }
    }

    protected virtual void ApplyGlobalFilters(ModelBuilder modelBuilder)
    {
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            var clrType = entityType.ClrType;

            var isSoftDeletable = typeof(ISoftDeletable).IsAssignableFrom(clrType);
            // Without a tenant context no tenant filters are built at all;
            // TenantModelCacheKeyFactory keeps that model apart from the filtered one.
            var isTenantScoped = IsTenantFilterActive && typeof(ITenantEntity).IsAssignableFrom(clrType);
            var isNullableTenantScoped = IsTenantFilterActive && typeof(INullableTenantEntity).IsAssignableFrom(clrType);

            // IBranchableEntity types get separate named filters, one per rule,
            // with the branch filter always applied.
            if (typeof(IBranchableEntity).IsAssignableFrom(clrType))
            {
                var builder = modelBuilder.Entity(clrType);
                // Named filters can be disabled one at a time with IgnoreQueryFilters by name; the
                // Branch filter is always added, even when no other rule applies.
                if (isSoftDeletable) builder.HasQueryFilter("SoftDelete", NamedFilter(SoftDeleteFilterMethod, clrType));
                if (isTenantScoped) builder.HasQueryFilter("Tenant", NamedFilter(TenantFilterMethod, clrType));
                else if (isNullableTenantScoped) builder.HasQueryFilter("Tenant", NamedFilter(NullableTenantFilterMethod, clrType));
                builder.HasQueryFilter("Branch", NamedFilter(BranchFilterMethod, clrType));
                continue;
            }

            // Tenant scoping wins over nullable-tenant scoping when a type implements both,
            // because the (?, true, ?) arms come first.
            var filter = (isSoftDeletable, isTenantScoped, isNullableTenantScoped) switch
            {
                (true, true, _) => SoftDeleteAndTenantFilterMethod.MakeGenericMethod(clrType),
                (false, true, _) => TenantFilterMethod.MakeGenericMethod(clrType),
                (true, _, true) => SoftDeleteAndNullableTenantFilterMethod.MakeGenericMethod(clrType),
                (_, _, true) => NullableTenantFilterMethod.MakeGenericMethod(clrType),
                (true, _, _) => SoftDeleteFilterMethod.MakeGenericMethod(clrType),
                _ => null,
            };

            if (filter is not null)
            {
                // Invoked on this instance so the lambda captures the context; EF then reads
                // FilterOrganizationId and FilterSuppressed from the current context on each
                // query, not from the one that built the model.
                var filterExpression = (LambdaExpression)filter.Invoke(this, null)!;
                modelBuilder.Entity(clrType).HasQueryFilter(filterExpression);
            }
        }
    }

    /// <summary>
    /// Builds the filter expression for <paramref name="clrType"/> from one of the
    /// generic filter methods below, keeping the reflection invocation in one place.
    /// </summary>
    private LambdaExpression NamedFilter(System.Reflection.MethodInfo filterMethod, Type clrType) =>
        (LambdaExpression)filterMethod.MakeGenericMethod(clrType).Invoke(this, null)!;

    // The filter expressions must stay EF-translatable and derive only from
    // FilterSuppressed / FilterOrganizationId.
    private LambdaExpression SoftDeleteFilter<TEntity>()
        where TEntity : class, ISoftDeletable =>
        (Expression<Func<TEntity, bool>>)(e => !e.IsDeleted);

    /// <summary>
    /// With a tenant context but no current organization, FilterOrganizationId is null and the
    /// comparison matches no rows unless suppression is on.
    /// </summary>
    private LambdaExpression TenantFilter<TEntity>()
        where TEntity : class, ITenantEntity =>
        (Expression<Func<TEntity, bool>>)(e => FilterSuppressed || e.OrganizationId == FilterOrganizationId);

    private LambdaExpression SoftDeleteAndTenantFilter<TEntity>()
        where TEntity : class, ISoftDeletable, ITenantEntity =>
        (Expression<Func<TEntity, bool>>)(e => !e.IsDeleted && (FilterSuppressed || e.OrganizationId == FilterOrganizationId));

    // Rows without an organization (NULL tenant) are visible to every tenant.
    private LambdaExpression NullableTenantFilter<TEntity>()
        where TEntity : class, INullableTenantEntity =>
        (Expression<Func<TEntity, bool>>)(e => FilterSuppressed || e.OrganizationId == null || e.OrganizationId == FilterOrganizationId);

    /// <summary>
    /// Soft-deleted rows stay hidden even while tenant filtering is suppressed.
    /// </summary>
    private LambdaExpression SoftDeleteAndNullableTenantFilter<TEntity>()
        where TEntity : class, ISoftDeletable, INullableTenantEntity =>
        (Expression<Func<TEntity, bool>>)(e => !e.IsDeleted && (FilterSuppressed || e.OrganizationId == null || e.OrganizationId == FilterOrganizationId));

    /// <summary>
    /// Filter for <see cref="IBranchableEntity"/> types: only base rows
    /// (<c>BranchId == null</c>) are visible.
    /// </summary>
    private LambdaExpression BranchFilter<TEntity>()
        where TEntity : class, IBranchableEntity =>
        (Expression<Func<TEntity, bool>>)(e => e.BranchId == null);

    private void ProcessAuditableEntities()
    {
        var entries = ChangeTracker.Entries()
            .Where(e => e.Entity is IAuditableEntity && (e.State == EntityState.Added || e.State == EntityState.Modified));

        foreach (var entry in entries)
        {
            // Only AuditableEntity instances are stamped; other IAuditableEntity implementations
            // pass through untouched.
            if (entry.Entity is AuditableEntity entity)
            {
                if (entry.State == EntityState.Added)
                {
                    // The existing CreatedBy/ModifiedBy is passed back in, so these calls refresh
                    // only what the setters change and never change the user recorded.
                    entity.SetCreated(entity.CreatedBy);
                }
                else if (entry.State == EntityState.Modified)
                {
                    entity.SetModified(entity.ModifiedBy);
                }
            }
        }
    }

    /// <summary>
    /// Stamps the current organization onto untouched <see cref="ITenantEntity"/> INSERTS.
    /// Only Added rows whose OrganizationId is 0 (the CLR default) are stamped, so an
    /// explicitly-assigned organization is never overwritten. When no organization can
    /// be resolved the rows are left untouched.
    /// </summary>
    private void ProcessTenantEntities()
    {
        // Materialized with ToList before any property is written so the tracker isn't enumerated
        // while it is being modified.
        var inserts = ChangeTracker.Entries()
            .Where(e => e.State == EntityState.Added
                && e.Entity is ITenantEntity { OrganizationId: 0 })
            .ToList();

        if (inserts.Count == 0)
        {
            return;
        }

        // The context's tenant wins; otherwise fall back to the ambient stamp.
        // With neither, nothing is stamped.
        var orgId = _tenant?.CurrentOrganizationId ?? TenantStampContext.CurrentOrganizationId;
        // Rows stay at OrganizationId 0 when no organization resolves, and are inserted that way.
        if (orgId is null) return;

        foreach (var entry in inserts)
        {
            entry.Property(nameof(ITenantEntity.OrganizationId)).CurrentValue = orgId.Value;
        }
    }

    private void ProcessSoftDeletableEntities()
    {
        var entries = ChangeTracker.Entries()
            .Where(e => e.Entity is ISoftDeletable && e.State == EntityState.Deleted);

        foreach (var entry in entries)
        {
            // Switching to Modified turns the delete into an UPDATE, so the row stays and the
            // soft-delete filter hides it afterward; dependents tracked for cascade are not
            // soft-deleted by this.
            entry.State = EntityState.Modified;
            if (entry.Entity is ISoftDeletable)
            {
                entry.Property(nameof(ISoftDeletable.IsDeleted)).CurrentValue = true;
                entry.Property(nameof(ISoftDeletable.DeletedAt)).CurrentValue = DateTime.UtcNow;
            }
        }
    }

    /// <summary>
    /// ValueConverter that marks DateTime values read from the database as
    /// DateTimeKind.Utc; values are written unchanged.
    /// </summary>
    private class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
    {
        public UtcDateTimeConverter() : base(
            v => v,
            v => DateTime.SpecifyKind(v, DateTimeKind.Utc))
        { }
    }

    private class NullableUtcDateTimeConverter : ValueConverter<DateTime?, DateTime?>
    {
        public NullableUtcDateTimeConverter() : base(
            v => v,
            v => v.HasValue ? DateTime.SpecifyKind(v.Value, DateTimeKind.Utc) : v)
        { }
    }
}
