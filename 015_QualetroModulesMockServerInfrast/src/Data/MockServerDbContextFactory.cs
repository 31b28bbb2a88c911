/*
 * Builds a MockServerDbContext for design-time EF Core tooling such as migrations. The SQL Server
 * options are fixed in code, and no tenant is passed, so the context receives the constructor's
 * null default.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Qualetro.Modules.MockServer.Infrastructure.Data;

/// <summary>
/// Design-time factory for MockServerDbContext to support EF Core migrations.
/// </summary>
public class MockServerDbContextFactory : IDesignTimeDbContextFactory<MockServerDbContext>
{
    /// <inheritdoc />
    public MockServerDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<MockServerDbContext>();
        optionsBuilder.UseSqlServer(
            connectionString: "Server=localhost;Database=Qualetro;Trusted_Connection=True;",
            options => options.MigrationsHistoryTable("__EFMigrationsHistory", MockServerDbContext.SchemaName));

        optionsBuilder.ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning));

        return new MockServerDbContext(optionsBuilder.Options);
    }
}
