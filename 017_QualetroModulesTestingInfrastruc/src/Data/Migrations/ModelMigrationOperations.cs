using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

namespace Qualetro.Modules.Testing.Infrastructure.Data.Migrations;

/// <summary>
/// Builds the SQL Server operations of a migration whose Up step has no hand-written body from
/// the context's current model: the create-table and index operations of the named tables.
/// </summary>
internal static class ModelMigrationOperations
{
    public static void CreateTables(MigrationBuilder migrationBuilder, params string[] tables)
    {
        var names = new HashSet<string>(tables, StringComparer.Ordinal);
        foreach (var operation in Differences())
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

    private static IReadOnlyList<MigrationOperation> Differences()
    {
        var options = new DbContextOptionsBuilder<TestingDbContext>()
            .UseSqlServer("Server=.;Database=testing-migrations")
            .Options;
        using var context = new TestingDbContext(options);
        var model = context.GetService<IDesignTimeModel>().Model;
#pragma warning disable EF1001 // The model differ is EF's own tool for turning a model into operations.
        return context.GetService<IMigrationsModelDiffer>().GetDifferences(null, model.GetRelationalModel());
#pragma warning restore EF1001
    }
}
