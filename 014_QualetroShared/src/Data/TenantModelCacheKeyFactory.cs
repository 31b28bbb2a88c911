using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Qualetro.Shared.Data;

/// <summary>
/// Vary the model-cache key on whether the tenant query filter is active.
/// <para>
/// <c>IsTenantFilterActive</c> is read in <see cref="AuditableDbContext.ApplyGlobalFilters"/>
/// while building the model, so the same context type yields a model with or without
/// the tenant filters. Keying by the context type, that flag and the design-time flag
/// keeps the shapes separate, so a cached unfiltered model is never served to a
/// tenant-wired context (cross-tenant leakage) or the other way round.
/// </para>
/// </summary>
public sealed class TenantModelCacheKeyFactory : IModelCacheKeyFactory
{
    public object Create(DbContext context, bool designTime)
    {
        // Contexts that are not AuditableDbContext always key as false, sharing the unfiltered
        // shape.
        var tenantFilterActive = context is AuditableDbContext audit && audit.IsTenantFilterActive;
        // A value tuple gives structural equality, so equal type/flag combinations reuse one
        // cached model.
        return (context.GetType(), tenantFilterActive, designTime);
    }
}
