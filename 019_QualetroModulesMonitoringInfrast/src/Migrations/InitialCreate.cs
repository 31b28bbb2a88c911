/*
 * Reverts the monitoring module's initial database migration by dropping its eleven tables from
 * the "monitoring" schema, one DropTable call per table, in the listed order.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace Qualetro.Modules.Monitoring.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops run one at a time in this order; a table still referenced by another table's
            // foreign key can't be dropped first, so keep referenced tables after the tables that
            // point to them.
            migrationBuilder.DropTable(
                name: "AlertPolicyAssignments",
                schema: "monitoring");

            migrationBuilder.DropTable(
                name: "AlertPolicyRules",
                schema: "monitoring");

            migrationBuilder.DropTable(
                name: "IncidentEvents",
                schema: "monitoring");

            migrationBuilder.DropTable(
                name: "MaintenanceWindows",
                schema: "monitoring");

            migrationBuilder.DropTable(
                name: "MonitorAlerts",
                schema: "monitoring");

            migrationBuilder.DropTable(
                name: "MonitorChecks",
                schema: "monitoring");

            migrationBuilder.DropTable(
                name: "MonitoringSettings",
                schema: "monitoring");

            migrationBuilder.DropTable(
                name: "SchemaValidationResults",
                schema: "monitoring");

            // AlertPolicies, Incidents and Monitors come after every other drop, so any table
            // referencing them is already gone when they are removed.
            migrationBuilder.DropTable(
                name: "AlertPolicies",
                schema: "monitoring");

            migrationBuilder.DropTable(
                name: "Incidents",
                schema: "monitoring");

            // After this last drop, none of the listed tables remain, but the "monitoring" schema
            // itself is not dropped here.
            migrationBuilder.DropTable(
                name: "Monitors",
                schema: "monitoring");
        }
    }
}
