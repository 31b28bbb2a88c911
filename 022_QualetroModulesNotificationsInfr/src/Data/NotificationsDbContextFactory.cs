/*
 * Builds the context for EF Core design-time tools such as migrations, using a fixed local SQL
 * Server connection and no tenant context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Qualetro.Modules.Notifications.Infrastructure.Data;

public class NotificationsDbContextFactory : IDesignTimeDbContextFactory<NotificationsDbContext>
{
    public NotificationsDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<NotificationsDbContext>();
        optionsBuilder.UseSqlServer(
            "Server=.;Database=Qualetro;Trusted_Connection=True;TrustServerCertificate=True;",
            options => options.MigrationsHistoryTable("__EFMigrationsHistory", "notifications"));
        return new NotificationsDbContext(optionsBuilder.Options);
    }
}
