// Stand-in: SQLite has no rowversion column type. Used only on the SQLite stand-in (see
// ModuleDbContextExtensions); SQL Server regenerates rowversion itself.
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Qualetro.Shared.Data;

/// <summary>
/// Gives every inserted or updated row a new row version, as SQL Server's rowversion does, so an
/// update sent with an older version fails its concurrency check.
/// </summary>
public sealed class SqliteRowVersionInterceptor : SaveChangesInterceptor
{
    public static readonly SqliteRowVersionInterceptor Instance = new();

    /// <summary>Marks the rowversion properties (set by <see cref="SqliteModelCustomizer"/>).</summary>
    public const string Annotation = "Qualetro:SqliteRowVersion";

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        NewVersions(eventData.Context);
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
    {
        NewVersions(eventData.Context);
        return ValueTask.FromResult(result);
    }

    private static void NewVersions(DbContext? context)
    {
        if (context is null) return;
        foreach (var entry in context.ChangeTracker.Entries())
        {
            if (entry.State is not (EntityState.Added or EntityState.Modified)) continue;
            foreach (var property in entry.Properties)
            {
                if (property.Metadata.FindAnnotation(Annotation) is not null)
                    property.CurrentValue = RandomNumberGenerator.GetBytes(8);
            }
        }
    }
}
