/*
 * Rolling this migration back runs Down, which drops eight tables from the notifications schema
 * one after another, leaving none of them in place.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.Notifications.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every drop passes the schema, because without it EF Core looks the table up in the
            // database's default schema instead of notifications.
            migrationBuilder.DropTable(
                name: "EmailDigestEntries",
                schema: "notifications");

            migrationBuilder.DropTable(
                name: "EmailSuppressions",
                schema: "notifications");

            migrationBuilder.DropTable(
                name: "NotificationPreferences",
                schema: "notifications");

            migrationBuilder.DropTable(
                name: "Notifications",
                schema: "notifications");

            migrationBuilder.DropTable(
                name: "OrgNotificationDefaults",
                schema: "notifications");

            migrationBuilder.DropTable(
                name: "WaitlistEntries",
                schema: "notifications");

            // WebhookDeliveries is dropped before Webhooks, so if any constraint links deliveries
            // to webhooks, it is already gone when Webhooks is removed.
            migrationBuilder.DropTable(
                name: "WebhookDeliveries",
                schema: "notifications");

            migrationBuilder.DropTable(
                name: "Webhooks",
                schema: "notifications");
        }
    }
}
