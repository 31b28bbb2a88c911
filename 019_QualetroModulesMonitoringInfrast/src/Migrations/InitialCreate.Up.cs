using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.Monitoring.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every table below is created in the monitoring schema, and every foreign key points
            // inside it.
            migrationBuilder.EnsureSchema(
                name: "monitoring");

            // OrganizationId and ProjectId are plain bigint columns with no foreign key, so
            // nothing here checks them against another module's tables.
            migrationBuilder.CreateTable(
                name: "AlertPolicies",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    ProjectId = table.Column<long>(type: "bigint", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    IsDefault = table.Column<bool>(type: "bit", nullable: false),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DeletedBy = table.Column<long>(type: "bigint", nullable: true),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertPolicies", x => x.Id);
                });

            // MonitorId, EnvironmentId and ApiSpecId are nullable and have no foreign keys, so a
            // window is not removed with its target.
            migrationBuilder.CreateTable(
                name: "MaintenanceWindows",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    Scope = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    MonitorId = table.Column<long>(type: "bigint", nullable: true),
                    EnvironmentId = table.Column<long>(type: "bigint", nullable: true),
                    ApiSpecId = table.Column<long>(type: "bigint", nullable: true),
                    Title = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    StartsAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    EndsAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    IsRecurring = table.Column<bool>(type: "bit", nullable: false),
                    CronExpression = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    DurationMinutes = table.Column<int>(type: "int", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DeletedBy = table.Column<long>(type: "bigint", nullable: true),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MaintenanceWindows", x => x.Id);
                });

            // Check rows have no foreign key to Monitors, so the Monitors cascade does not remove
            // them. They also have no RowVersion or audit columns.
            migrationBuilder.CreateTable(
                name: "MonitorChecks",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    MonitorId = table.Column<long>(type: "bigint", nullable: false),
                    ExecutedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    StatusCode = table.Column<int>(type: "int", nullable: true),
                    IsSuccess = table.Column<bool>(type: "bit", nullable: false),
                    ErrorMessage = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    ResponseTimeMs = table.Column<long>(type: "bigint", nullable: false),
                    DnsMs = table.Column<long>(type: "bigint", nullable: true),
                    ConnectMs = table.Column<long>(type: "bigint", nullable: true),
                    TlsMs = table.Column<long>(type: "bigint", nullable: true),
                    FirstByteMs = table.Column<long>(type: "bigint", nullable: true),
                    DownloadMs = table.Column<long>(type: "bigint", nullable: true),
                    ResponseBodyHash = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    ResponseHeadersJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResponseBodySample = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    SchemaValidationPassed = table.Column<bool>(type: "bit", nullable: true),
                    SchemaDriftCount = table.Column<int>(type: "int", nullable: true),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitorChecks", x => x.Id);
                });

            // These database defaults apply only when an insert leaves a column out: 30 days,
            // 300-second interval, 30-second timeout, threshold 3, mode "Warn".
            migrationBuilder.CreateTable(
                name: "MonitoringSettings",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    ProjectId = table.Column<long>(type: "bigint", nullable: false),
                    RetentionDays = table.Column<int>(type: "int", nullable: false, defaultValue: 30),
                    DefaultCheckIntervalSeconds = table.Column<int>(type: "int", nullable: false, defaultValue: 300),
                    DefaultTimeoutSeconds = table.Column<int>(type: "int", nullable: false, defaultValue: 30),
                    DefaultIncidentThreshold = table.Column<int>(type: "int", nullable: false, defaultValue: 3),
                    DefaultSchemaValidationMode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "Warn"),
                    AutoCreateMonitorsOnSpecPublish = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoringSettings", x => x.Id);
                });

            // Monitors are soft-deleted by the handlers. The cascades from this table to Incidents
            // and MonitorAlerts fire only if a row is physically deleted.
            migrationBuilder.CreateTable(
                name: "Monitors",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    ProjectId = table.Column<long>(type: "bigint", nullable: false),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    TargetUrl = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: false),
                    HttpMethod = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    Headers = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RequestBody = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IntervalSeconds = table.Column<int>(type: "int", nullable: false),
                    TimeoutSeconds = table.Column<int>(type: "int", nullable: false, defaultValue: 30),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    EnvironmentId = table.Column<long>(type: "bigint", nullable: true),
                    EndpointId = table.Column<long>(type: "bigint", nullable: true),
                    SpecVersionId = table.Column<long>(type: "bigint", nullable: true),
                    SchemaValidationMode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "Warn"),
                    ExpectedStatusCode = table.Column<int>(type: "int", nullable: false, defaultValue: 200),
                    Region = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false, defaultValue: "default"),
                    UseCustomAlerts = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    HangfireJobId = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    LastCheckAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ConsecutiveFailures = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                    IncidentThreshold = table.Column<int>(type: "int", nullable: false, defaultValue: 3),
                    CurrentStatus = table.Column<string>(type: "nvarchar(32)", maxLength: 32, nullable: false, defaultValue: "Unknown"),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DeletedBy = table.Column<long>(type: "bigint", nullable: true),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Monitors", x => x.Id);
                });

            // There is no foreign key to MonitorChecks. The unique MonitorCheckId index is the
            // only link, allowing at most one result per check.
            migrationBuilder.CreateTable(
                name: "SchemaValidationResults",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    MonitorCheckId = table.Column<long>(type: "bigint", nullable: false),
                    EndpointId = table.Column<long>(type: "bigint", nullable: false),
                    SpecVersionId = table.Column<long>(type: "bigint", nullable: true),
                    Passed = table.Column<bool>(type: "bit", nullable: false),
                    ErrorCount = table.Column<int>(type: "int", nullable: false),
                    WarningCount = table.Column<int>(type: "int", nullable: false),
                    InfoCount = table.Column<int>(type: "int", nullable: false),
                    DriftItemsJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SchemaValidationResults", x => x.Id);
                });

            // Cascade fires only when a policy row is physically deleted. Setting IsDeleted on a
            // policy leaves its assignments as they are.
            migrationBuilder.CreateTable(
                name: "AlertPolicyAssignments",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    AlertPolicyId = table.Column<long>(type: "bigint", nullable: false),
                    Scope = table.Column<int>(type: "int", nullable: false),
                    MonitorId = table.Column<long>(type: "bigint", nullable: true),
                    EnvironmentId = table.Column<long>(type: "bigint", nullable: true),
                    ApiSpecId = table.Column<long>(type: "bigint", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DeletedBy = table.Column<long>(type: "bigint", nullable: true),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertPolicyAssignments", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AlertPolicyAssignments_AlertPolicies_AlertPolicyId",
                        column: x => x.AlertPolicyId,
                        principalSchema: "monitoring",
                        principalTable: "AlertPolicies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // AlertType is an int here but text in MonitorAlerts. No index makes (AlertPolicyId,
            // AlertType) unique, so a policy can hold two rules of one type.
            migrationBuilder.CreateTable(
                name: "AlertPolicyRules",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    AlertPolicyId = table.Column<long>(type: "bigint", nullable: false),
                    AlertType = table.Column<int>(type: "int", nullable: false),
                    ConditionJson = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    CooldownMinutes = table.Column<int>(type: "int", nullable: false),
                    NotificationChannelsJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AlertPolicyRules", x => x.Id);
                    table.ForeignKey(
                        name: "FK_AlertPolicyRules_AlertPolicies_AlertPolicyId",
                        column: x => x.AlertPolicyId,
                        principalSchema: "monitoring",
                        principalTable: "AlertPolicies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Status is stored as an int. Deleting a monitor row physically deletes its incidents
            // and, through IncidentEvents, their events.
            migrationBuilder.CreateTable(
                name: "Incidents",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    MonitorId = table.Column<long>(type: "bigint", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    StartedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    AcknowledgedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    AcknowledgedBy = table.Column<long>(type: "bigint", nullable: true),
                    ResolvedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    Cause = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    ChecksAffected = table.Column<int>(type: "int", nullable: false),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Incidents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_Incidents_Monitors_MonitorId",
                        column: x => x.MonitorId,
                        principalSchema: "monitoring",
                        principalTable: "Monitors",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConditionJson is capped at 1000 characters, so a longer condition cannot be stored.
            // IsEnabled and CooldownMinutes default to true and 30.
            migrationBuilder.CreateTable(
                name: "MonitorAlerts",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    MonitorId = table.Column<long>(type: "bigint", nullable: false),
                    AlertType = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false),
                    ConditionJson = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: false),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    CooldownMinutes = table.Column<int>(type: "int", nullable: false, defaultValue: 30),
                    State = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    LastTriggeredAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    LastResolvedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitorAlerts", x => x.Id);
                    table.ForeignKey(
                        name: "FK_MonitorAlerts_Monitors_MonitorId",
                        column: x => x.MonitorId,
                        principalSchema: "monitoring",
                        principalTable: "Monitors",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // There are no audit or RowVersion columns. Rows are removed only through the cascade
            // from Incidents.
            migrationBuilder.CreateTable(
                name: "IncidentEvents",
                schema: "monitoring",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    IncidentId = table.Column<long>(type: "bigint", nullable: false),
                    EventType = table.Column<int>(type: "int", nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    UserId = table.Column<long>(type: "bigint", nullable: true),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IncidentEvents", x => x.Id);
                    table.ForeignKey(
                        name: "FK_IncidentEvents_Incidents_IncidentId",
                        column: x => x.IncidentId,
                        principalSchema: "monitoring",
                        principalTable: "Incidents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Every table gets a unique PublicId index, so public ids never repeat within a table,
            // soft-deleted rows included.
            migrationBuilder.CreateIndex(
                name: "IX_AlertPolicies_PublicId",
                schema: "monitoring",
                table: "AlertPolicies",
                column: "PublicId",
                unique: true);

            // Foreign key columns get plain indexes so joins and cascade deletes from the parent
            // do not scan the child table.
            migrationBuilder.CreateIndex(
                name: "IX_AlertPolicyAssignments_AlertPolicyId",
                schema: "monitoring",
                table: "AlertPolicyAssignments",
                column: "AlertPolicyId");

            migrationBuilder.CreateIndex(
                name: "IX_AlertPolicyAssignments_PublicId",
                schema: "monitoring",
                table: "AlertPolicyAssignments",
                column: "PublicId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_AlertPolicyRules_AlertPolicyId",
                schema: "monitoring",
                table: "AlertPolicyRules",
                column: "AlertPolicyId");

            migrationBuilder.CreateIndex(
                name: "IX_AlertPolicyRules_PublicId",
                schema: "monitoring",
                table: "AlertPolicyRules",
                column: "PublicId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_IncidentEvents_IncidentId",
                schema: "monitoring",
                table: "IncidentEvents",
                column: "IncidentId");

            migrationBuilder.CreateIndex(
                name: "IX_IncidentEvents_PublicId",
                schema: "monitoring",
                table: "IncidentEvents",
                column: "PublicId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Incidents_MonitorId",
                schema: "monitoring",
                table: "Incidents",
                column: "MonitorId");

            migrationBuilder.CreateIndex(
                name: "IX_Incidents_PublicId",
                schema: "monitoring",
                table: "Incidents",
                column: "PublicId",
                unique: true);

            // These three indexes are filtered on IsDeleted = 0. Soft-deleted windows are left
            // out, and a query needs the same predicate to use them.
            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceWindows_ApiSpecId_EndsAt",
                schema: "monitoring",
                table: "MaintenanceWindows",
                columns: new[] { "ApiSpecId", "EndsAt" },
                filter: "[IsDeleted] = 0");

            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceWindows_EnvironmentId_EndsAt",
                schema: "monitoring",
                table: "MaintenanceWindows",
                columns: new[] { "EnvironmentId", "EndsAt" },
                filter: "[IsDeleted] = 0");

            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceWindows_MonitorId_EndsAt",
                schema: "monitoring",
                table: "MaintenanceWindows",
                columns: new[] { "MonitorId", "EndsAt" },
                filter: "[IsDeleted] = 0");

            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceWindows_PublicId",
                schema: "monitoring",
                table: "MaintenanceWindows",
                column: "PublicId",
                unique: true);

            // IsEnabled is non-nullable, so this filter keeps every row, and the (MonitorId,
            // AlertType) pair is unique for disabled alerts too.
            migrationBuilder.CreateIndex(
                name: "IX_MonitorAlerts_MonitorId_AlertType",
                schema: "monitoring",
                table: "MonitorAlerts",
                columns: new[] { "MonitorId", "AlertType" },
                unique: true,
                filter: "[IsEnabled] IS NOT NULL");

            // This is not filtered and not unique. It covers all alerts of an organization.
            migrationBuilder.CreateIndex(
                name: "IX_MonitorAlerts_OrganizationId",
                schema: "monitoring",
                table: "MonitorAlerts",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_MonitorAlerts_PublicId",
                schema: "monitoring",
                table: "MonitorAlerts",
                column: "PublicId",
                unique: true);

            // ExecutedAt alone bounds or orders checks by time without a monitor filter.
            migrationBuilder.CreateIndex(
                name: "IX_MonitorChecks_ExecutedAt",
                schema: "monitoring",
                table: "MonitorChecks",
                column: "ExecutedAt");

            // ExecutedAt is descending within each monitor, matching per-monitor newest-first
            // reads such as the schema drift report.
            migrationBuilder.CreateIndex(
                name: "IX_MonitorChecks_MonitorId_ExecutedAt",
                schema: "monitoring",
                table: "MonitorChecks",
                columns: new[] { "MonitorId", "ExecutedAt" },
                descending: new[] { false, true });

            migrationBuilder.CreateIndex(
                name: "IX_MonitorChecks_OrganizationId",
                schema: "monitoring",
                table: "MonitorChecks",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_MonitorChecks_PublicId",
                schema: "monitoring",
                table: "MonitorChecks",
                column: "PublicId",
                unique: true);

            // OrganizationId is not unique, since one organization holds a settings row per
            // project.
            migrationBuilder.CreateIndex(
                name: "IX_MonitoringSettings_OrganizationId",
                schema: "monitoring",
                table: "MonitoringSettings",
                column: "OrganizationId");

            // One settings row per project. Two concurrent first saves for the same project cannot
            // both insert, and the second fails on this index.
            migrationBuilder.CreateIndex(
                name: "IX_MonitoringSettings_ProjectId",
                schema: "monitoring",
                table: "MonitoringSettings",
                column: "ProjectId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MonitoringSettings_PublicId",
                schema: "monitoring",
                table: "MonitoringSettings",
                column: "PublicId",
                unique: true);

            // The Monitors indexes below are filtered on IsDeleted = 0, so soft-deleted monitors
            // are kept out of them.
            migrationBuilder.CreateIndex(
                name: "IX_Monitors_OrganizationId",
                schema: "monitoring",
                table: "Monitors",
                column: "OrganizationId",
                filter: "[IsDeleted] = 0");

            // (ProjectId, IsEnabled) narrows to a project's enabled, non-deleted monitors in one
            // seek.
            migrationBuilder.CreateIndex(
                name: "IX_Monitors_Project_Enabled_Active",
                schema: "monitoring",
                table: "Monitors",
                columns: new[] { "ProjectId", "IsEnabled" },
                filter: "[IsDeleted] = 0");

            migrationBuilder.CreateIndex(
                name: "IX_Monitors_ProjectId",
                schema: "monitoring",
                table: "Monitors",
                column: "ProjectId",
                filter: "[IsDeleted] = 0");

            // Names are unique per project only among non-deleted monitors, so a soft-deleted
            // monitor's name can be used again.
            migrationBuilder.CreateIndex(
                name: "IX_Monitors_ProjectId_Name",
                schema: "monitoring",
                table: "Monitors",
                columns: new[] { "ProjectId", "Name" },
                unique: true,
                filter: "[IsDeleted] = 0");

            migrationBuilder.CreateIndex(
                name: "IX_Monitors_PublicId",
                schema: "monitoring",
                table: "Monitors",
                column: "PublicId",
                unique: true);

            // A unique MonitorCheckId keeps the join in the schema drift report to one row per
            // check.
            migrationBuilder.CreateIndex(
                name: "IX_SchemaValidationResults_MonitorCheckId",
                schema: "monitoring",
                table: "SchemaValidationResults",
                column: "MonitorCheckId",
                unique: true);

            // OrganizationId is indexed without a filter, since result rows have no IsDeleted
            // column.
            migrationBuilder.CreateIndex(
                name: "IX_SchemaValidationResults_OrganizationId",
                schema: "monitoring",
                table: "SchemaValidationResults",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_SchemaValidationResults_PublicId",
                schema: "monitoring",
                table: "SchemaValidationResults",
                column: "PublicId",
                unique: true);
        }
    }
}
