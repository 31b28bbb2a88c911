// Stand-in: adapts the SQL Server model to SQLite. Used only when a module's connection string is a
// SQLite one (see ModuleDbContextExtensions.IsSqlite); SQL Server stays the production path.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Qualetro.Shared.Data;

/// <summary>
/// After the context's own model building, drops SQL Server column types, maps SQL Server default
/// SQL to SQLite's, and gives rowversion columns a generated default so inserts work.
/// </summary>
public sealed class SqliteModelCustomizer : RelationalModelCustomizer
{
    public SqliteModelCustomizer(ModelCustomizerDependencies dependencies) : base(dependencies)
    {
    }

    public override void Customize(ModelBuilder modelBuilder, DbContext context)
    {
        base.Customize(modelBuilder, context);

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                // SQLite picks its storage class from the CLR type; SQL Server type names such as
                // nvarchar(max) are not valid SQLite syntax.
                if (property.GetColumnType() is not null)
                {
                    property.SetColumnType(null);
                }

                if (property.GetDefaultValueSql() is { } defaultSql)
                {
                    property.SetDefaultValueSql(MapDefaultSql(defaultSql));
                }

                if (IsRowVersion(property))
                {
                    // SQLite does not regenerate it: SqliteRowVersionInterceptor sets a new one on
                    // every save, which EF then writes like any other value.
                    property.SetDefaultValueSql("randomblob(8)");
                    property.ValueGenerated = ValueGenerated.Never;
                    property.SetAnnotation(SqliteRowVersionInterceptor.Annotation, true);
                }
            }
        }
    }

    private static bool IsRowVersion(IMutableProperty property) =>
        property.ClrType == typeof(byte[])
        && property.IsConcurrencyToken
        && property.ValueGenerated == ValueGenerated.OnAddOrUpdate;

    private static string MapDefaultSql(string sql) =>
        sql.Trim().Trim('(', ')').ToUpperInvariant() switch
        {
            "GETUTCDATE" or "SYSUTCDATETIME" or "GETDATE" or "SYSDATETIME" => "CURRENT_TIMESTAMP",
            "NEWID" or "NEWSEQUENTIALID" => "randomblob(16)",
            _ => sql,
        };
}
