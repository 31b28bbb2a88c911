/*
 * Builds an ApiDesignDbContext for EF Core design-time tooling. It connects to a local SQL Server
 * and keeps migration history inside the module's own schema.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Data;

/// <summary>Used at migrations design time only.</summary>
public class ApiDesignDbContextFactory : IDesignTimeDbContextFactory<ApiDesignDbContext>
{
    public ApiDesignDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<ApiDesignDbContext>();
        // The history table lives in "apidesign", the same value as ApiDesignDbContext.SchemaName.
        optionsBuilder.UseSqlServer("Server=localhost;Database=Qualetro;Trusted_Connection=True;",
            options => options.MigrationsHistoryTable("__EFMigrationsHistory", "apidesign"));
        // Ignoring PendingModelChangesWarning keeps tooling from raising that warning when the
        // model differs from the latest migration snapshot.
        optionsBuilder.ConfigureWarnings(w => w.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.PendingModelChangesWarning));
        // No tenant context is supplied, so the base receives null.
        return new ApiDesignDbContext(optionsBuilder.Options);
    }
}
