using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Qualetro.Shared.Data;

/// <summary>
/// Builds the SQL Server operations of the migrations whose Up steps have no hand-written body
/// from the module context's current model (made by its design-time factory): the create-table
/// and index operations of the named tables, or the add-column operations of the named columns.
/// </summary>
public static class ModelMigrationOperations
{
    public static void CreateTables(IDesignTimeDbContextFactory<DbContext> factory, MigrationBuilder migrationBuilder, params string[] tables)
    {
        var names = new HashSet<string>(tables, StringComparer.Ordinal);
        foreach (var operation in Differences(factory))
        {
            var include = operation switch
            {
                EnsureSchemaOperation => !migrationBuilder.Operations.OfType<EnsureSchemaOperation>().Any(),
                CreateTableOperation table => names.Contains(table.Name),
                CreateIndexOperation index => names.Contains(index.Table),
                _ => false
            };
            if (include) migrationBuilder.Operations.Add(operation);
        }
    }

    public static void AddColumns(IDesignTimeDbContextFactory<DbContext> factory, MigrationBuilder migrationBuilder, string table, params string[] columns)
    {
        var create = Differences(factory).OfType<CreateTableOperation>().Single(t => t.Name == table);
        foreach (var column in create.Columns.Where(c => columns.Contains(c.Name)))
        {
            column.Table = create.Name;
            column.Schema = create.Schema;
            migrationBuilder.Operations.Add(column);
        }
    }

    private static IReadOnlyList<MigrationOperation> Differences(IDesignTimeDbContextFactory<DbContext> factory)
    {
        using var context = factory.CreateDbContext([]);
        var model = context.GetService<IDesignTimeModel>().Model;
#pragma warning disable EF1001 // The model differ is EF's own tool for turning a model into operations.
        return context.GetService<IMigrationsModelDiffer>().GetDifferences(null, model.GetRelationalModel());
#pragma warning restore EF1001
    }
}
