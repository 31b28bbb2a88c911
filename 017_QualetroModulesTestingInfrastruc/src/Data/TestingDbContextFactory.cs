using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Qualetro.Modules.Testing.Infrastructure.Data;

/// <summary>
/// Design-time factory <c>dotnet ef migrations add</c> uses to build the testing
/// module's DbContext. The migrations history table lives in the module's schema.
/// </summary>
public class TestingDbContextFactory : IDesignTimeDbContextFactory<TestingDbContext>
{
    public TestingDbContext CreateDbContext(string[] args)
    {
        var ob = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<TestingDbContext>();
        // This connection string is used only by design-time tooling. Runtime options come from
        // the DbContextOptions passed to the constructor.
        ob.UseSqlServer(
            "Server=localhost;Database=Qualetro;Trusted_Connection=True;",
            options => options.MigrationsHistoryTable("__EFMigrationsHistory", TestingDbContext.SchemaName));
        ob.ConfigureWarnings(w =>
        {
            // This lets design-time commands proceed when EF reports model changes that no
            // migration covers yet.
            w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning);
        });
        return new TestingDbContext(ob.Options);
    }
}
