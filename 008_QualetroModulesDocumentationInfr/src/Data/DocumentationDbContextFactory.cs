/*
 * Design-time factory that EF Core tools call to build the context for migrations without the
 * application host. It uses SQL Server with a fixed local connection, keeps the history table in
 * the documentation schema, and passes no tenant context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Qualetro.Modules.Documentation.Infrastructure.Data;

public class DocumentationDbContextFactory : IDesignTimeDbContextFactory<DocumentationDbContext>
{
    public DocumentationDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<DocumentationDbContext>();
        optionsBuilder.UseSqlServer(
            "Server=localhost;Database=Qualetro;Trusted_Connection=True;",
            options => options.MigrationsHistoryTable("__EFMigrationsHistory", "documentation"));

        return new DocumentationDbContext(optionsBuilder.Options);
    }
}
