using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Qualetro.Modules.MockServer.Infrastructure.Data.Migrations
{
    [DbContext(typeof(MockServerDbContext))]
    [Migration("20260630202700_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All module tables live in the mock schema, which must exist before the first
            // CreateTable names it.
            migrationBuilder.EnsureSchema(
                name: "mock");

            // MockServers is created before MockRules, SmartMockMatchingRules and MockRequestLogs,
            // which reference it. The *Override columns are nullable with no default, so an unset
            // override stays null. OrganizationId and ProjectId are plain bigint columns with no
            // foreign key here.
            migrationBuilder.CreateTable(
                name: "MockServers",
                schema: "mock",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    ProjectId = table.Column<long>(type: "bigint", nullable: false),
                    MockCode = table.Column<string>(type: "nvarchar(8)", maxLength: 8, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false),
                    ProxyTargetUrl = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    ProxyModeEnabled = table.Column<bool>(type: "bit", nullable: false),
                    CorsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    AllowedOrigins = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    FakerLocale = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false, defaultValue: "en"),
                    DefaultTimeFormat = table.Column<string>(type: "nvarchar(max)", nullable: false, defaultValue: "Iso8601"),
                    DefaultTimeZone = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false, defaultValue: "UTC"),
                    DefaultMockType = table.Column<string>(type: "nvarchar(max)", nullable: false, defaultValue: "SmartMockFirst"),
                    BuiltInMatchingEnabled = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    FakerLocaleOverride = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                    DefaultTimeFormatOverride = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DefaultTimeZoneOverride = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    DefaultMockTypeOverride = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    BuiltInMatchingEnabledOverride = table.Column<bool>(type: "bit", nullable: true),
                    RequireToken = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    AccessToken = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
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
                    // Id is the identity key from 1 in steps of 1. PublicId is a separate Guid,
                    // unique by its own index.
                    table.PrimaryKey("PK_MockServers", x => x.Id);
                });

            // This table is the principal of OrgBuiltInRuleOverrides and
            // OrgSmartMockMatchingRules, so it comes before them. Its literal defaults are the
            // same as those on MockServers.
            migrationBuilder.CreateTable(
                name: "OrgMockServerDefaults",
                schema: "mock",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    FakerLocale = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false, defaultValue: "en"),
                    DefaultTimeFormat = table.Column<string>(type: "nvarchar(max)", nullable: false, defaultValue: "Iso8601"),
                    DefaultTimeZone = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false, defaultValue: "UTC"),
                    DefaultMockType = table.Column<string>(type: "nvarchar(max)", nullable: false, defaultValue: "SmartMockFirst"),
                    BuiltInMatchingEnabled = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                    RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OrgMockServerDefaults", x => x.Id);
                });

            // There is one row per organization and calendar month, enforced by the unique index
            // on OrganizationId, Year and Month. This table has no audit, soft-delete or
            // rowversion columns.
            migrationBuilder.CreateTable(
                name: "UsageCounters",
                schema: "mock",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    Year = table.Column<int>(type: "int", nullable: false),
                    Month = table.Column<int>(type: "int", nullable: false),
                    RequestCount = table.Column<long>(type: "bigint", nullable: false),
                    LastUpdatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsageCounters", x => x.Id);
                });

            // Each usage row is capped at 500 characters for EndpointPath, 10 for HttpMethod and
            // 20 for ResponseSource. Like UsageCounters, it has no soft-delete, audit or
            // rowversion columns.
            migrationBuilder.CreateTable(
                name: "UsageRecords",
                schema: "mock",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    ProjectId = table.Column<long>(type: "bigint", nullable: false),
                    EndpointPath = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    HttpMethod = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    StatusCode = table.Column<int>(type: "int", nullable: false),
                    ResponseSource = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    ElapsedMs = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UsageRecords", x => x.Id);
                });

            // This table comes after MockServers because of its foreign key. Rows inserted without
            // values get Priority 100, status 200 and content type application/json. maxLength -1
            // marks the unbounded nvarchar(max) bodies. SourceEndpointId and SourceSpecVersionId
            // have no foreign key.
            migrationBuilder.CreateTable(
                name: "MockRules",
                schema: "mock",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    MockServerId = table.Column<long>(type: "bigint", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Description = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: true),
                    PathPattern = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    Method = table.Column<int>(type: "int", nullable: true),
                    QueryPattern = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    HeadersPattern = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    Priority = table.Column<int>(type: "int", nullable: false, defaultValue: 100),
                    IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    Tags = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResponseStatusCode = table.Column<int>(type: "int", nullable: false, defaultValue: 200),
                    ResponseContentType = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false, defaultValue: "application/json"),
                    ResponseHeaders = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    ResponseBody = table.Column<string>(type: "nvarchar(max)", maxLength: -1, nullable: true),
                    ResponseBodyMode = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                    FixtureName = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                    FixturePipe = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    DelayMilliseconds = table.Column<int>(type: "int", nullable: true),
                    DelayRandomMaxMilliseconds = table.Column<int>(type: "int", nullable: true),
                    IsDynamic = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    ConditionalResponsesJson = table.Column<string>(type: "nvarchar(max)", maxLength: -1, nullable: true),
                    ErrorSimulation = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                    ErrorSimulationProbability = table.Column<int>(type: "int", nullable: true),
                    RateLimitMaxRequests = table.Column<int>(type: "int", nullable: true),
                    RateLimitWindow = table.Column<int>(type: "int", nullable: true),
                    IsStateful = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    InitialStateJson = table.Column<string>(type: "nvarchar(max)", maxLength: -1, nullable: true),
                    SourceEndpointId = table.Column<long>(type: "bigint", nullable: true),
                    SourceSpecVersionId = table.Column<long>(type: "bigint", nullable: true),
                    IsStale = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    ResponseBodyUserModified = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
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
                    table.PrimaryKey("PK_MockRules", x => x.Id);
                    // Hard-deleting a mock server deletes its rules in the database. A soft delete
                    // only sets IsDeleted and cascades nothing.
                    table.ForeignKey(
                        name: "FK_MockRules_MockServers_MockServerId",
                        column: x => x.MockServerId,
                        principalSchema: "mock",
                        principalTable: "MockServers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // These are per-server smart-mock rules, created after MockServers, which they
            // reference. IsBuiltIn defaults to false.
            migrationBuilder.CreateTable(
                name: "SmartMockMatchingRules",
                schema: "mock",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    MockServerId = table.Column<long>(type: "bigint", nullable: false),
                    DataType = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    ConditionType = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    ConditionDetails = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    CaseSensitive = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    FakerType = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Category = table.Column<int>(type: "int", nullable: false),
                    Remark = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    IsBuiltIn = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    SortOrder = table.Column<int>(type: "int", nullable: false, defaultValue: 100),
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
                    table.PrimaryKey("PK_SmartMockMatchingRules", x => x.Id);
                    // Hard-deleting a mock server also removes its matching rules.
                    table.ForeignKey(
                        name: "FK_SmartMockMatchingRules_MockServers_MockServerId",
                        column: x => x.MockServerId,
                        principalSchema: "mock",
                        principalTable: "MockServers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ConditionType and DataType are stored as nvarchar(450) text here, unlike the int
            // columns of the rule tables. They are part of this table's unique key.
            migrationBuilder.CreateTable(
                name: "OrgBuiltInRuleOverrides",
                schema: "mock",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    OrgDefaultsId = table.Column<long>(type: "bigint", nullable: false),
                    ConditionType = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    DataType = table.Column<string>(type: "nvarchar(450)", nullable: false),
                    ConditionDetails = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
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
                    table.PrimaryKey("PK_OrgBuiltInRuleOverrides", x => x.Id);
                    // Removing an organization's defaults row removes its overrides with it.
                    table.ForeignKey(
                        name: "FK_OrgBuiltInRuleOverrides_OrgMockServerDefaults_OrgDefaultsId",
                        column: x => x.OrgDefaultsId,
                        principalSchema: "mock",
                        principalTable: "OrgMockServerDefaults",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This has the same shape as SmartMockMatchingRules, but belongs to the organization
            // defaults row instead of a mock server, and has no IsBuiltIn column.
            migrationBuilder.CreateTable(
                name: "OrgSmartMockMatchingRules",
                schema: "mock",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                    OrgDefaultsId = table.Column<long>(type: "bigint", nullable: false),
                    DataType = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    ConditionType = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    ConditionDetails = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    CaseSensitive = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    FakerType = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    Category = table.Column<int>(type: "int", nullable: false),
                    Remark = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    SortOrder = table.Column<int>(type: "int", nullable: false, defaultValue: 100),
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
                    table.PrimaryKey("PK_OrgSmartMockMatchingRules", x => x.Id);
                    // Removing an organization's defaults row removes its rules with it.
                    table.ForeignKey(
                        name: "FK_OrgSmartMockMatchingRules_OrgMockServerDefaults_OrgDefaultsId",
                        column: x => x.OrgDefaultsId,
                        principalSchema: "mock",
                        principalTable: "OrgMockServerDefaults",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table is created last because it references both MockRules and MockServers. A
            // maxLength of 8000 exceeds nvarchar's 4000-character limit, hence nvarchar(max).
            // ClientIp has 45 characters, the longest textual IPv6 form with an embedded IPv4
            // address.
            migrationBuilder.CreateTable(
                name: "MockRequestLogs",
                schema: "mock",
                columns: table => new
                {
                    Id = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    MockServerId = table.Column<long>(type: "bigint", nullable: false),
                    MatchedRuleId = table.Column<long>(type: "bigint", nullable: true),
                    RequestMethod = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false),
                    RequestPath = table.Column<string>(type: "nvarchar(2000)", maxLength: 2000, nullable: false),
                    RequestQuery = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    RequestHeaders = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    RequestBody = table.Column<string>(type: "nvarchar(max)", maxLength: 8000, nullable: true),
                    ClientIp = table.Column<string>(type: "nvarchar(45)", maxLength: 45, nullable: true),
                    ResponseStatusCode = table.Column<int>(type: "int", nullable: false),
                    ResponseHeaders = table.Column<string>(type: "nvarchar(4000)", maxLength: 4000, nullable: true),
                    ResponseBody = table.Column<string>(type: "nvarchar(max)", maxLength: 8000, nullable: true),
                    WasProxied = table.Column<bool>(type: "bit", nullable: false),
                    Timestamp = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ElapsedMilliseconds = table.Column<long>(type: "bigint", nullable: false),
                    ResolvedVersion = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    VersioningStrategy = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: true),
                    WasFallback = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MockRequestLogs", x => x.Id);
                    // No onDelete is given, so the action is NoAction. A rule that logs still
                    // reference cannot be hard-deleted until those logs are removed.
                    table.ForeignKey(
                        name: "FK_MockRequestLogs_MockRules_MatchedRuleId",
                        column: x => x.MatchedRuleId,
                        principalSchema: "mock",
                        principalTable: "MockRules",
                        principalColumn: "Id");
                    // This is NoAction as well. A cascade here would give a second path from
                    // MockServers through MockRules, and SQL Server rejects multiple cascade
                    // paths. Hard-deleting a server with logs fails until its logs are gone.
                    table.ForeignKey(
                        name: "FK_MockRequestLogs_MockServers_MockServerId",
                        column: x => x.MockServerId,
                        principalSchema: "mock",
                        principalTable: "MockServers",
                        principalColumn: "Id");
                });

            // Indexing the foreign key lets the logs of a rule be found without a scan, as the
            // NoAction check on rule deletes requires.
            migrationBuilder.CreateIndex(
                name: "IX_MockRequestLogs_MatchedRuleId",
                schema: "mock",
                table: "MockRequestLogs",
                column: "MatchedRuleId");

            // This serves a server's logs filtered by resolved version, ranged or ordered by time.
            migrationBuilder.CreateIndex(
                name: "IX_MockRequestLogs_MockServerId_ResolvedVersion_Timestamp",
                schema: "mock",
                table: "MockRequestLogs",
                columns: new[] { "MockServerId", "ResolvedVersion", "Timestamp" });

            // Timestamp is descending, so a server's newest logs are read first without a sort.
            migrationBuilder.CreateIndex(
                name: "IX_MockRequestLogs_MockServerId_Timestamp",
                schema: "mock",
                table: "MockRequestLogs",
                columns: new[] { "MockServerId", "Timestamp" },
                descending: new[] { false, true });

            // Every table here has a unique PublicId index like this one.
            migrationBuilder.CreateIndex(
                name: "IX_MockRequestLogs_PublicId",
                schema: "mock",
                table: "MockRequestLogs",
                column: "PublicId",
                unique: true);

            // Timestamp alone serves time-range scans across all servers.
            migrationBuilder.CreateIndex(
                name: "IX_MockRequestLogs_Timestamp",
                schema: "mock",
                table: "MockRequestLogs",
                column: "Timestamp");

            // The filter leaves rules without a fixture out of the index. The index is not unique,
            // so fixture names may repeat.
            migrationBuilder.CreateIndex(
                name: "IX_MockRules_FixtureName",
                schema: "mock",
                table: "MockRules",
                column: "FixtureName",
                filter: "[FixtureName] IS NOT NULL");

            // MockServerId and IsActive lead, so a server's active rules are read in Priority
            // order from the index.
            migrationBuilder.CreateIndex(
                name: "IX_MockRules_MockServerId_IsActive_Priority",
                schema: "mock",
                table: "MockRules",
                columns: new[] { "MockServerId", "IsActive", "Priority" });

            migrationBuilder.CreateIndex(
                name: "IX_MockRules_OrganizationId",
                schema: "mock",
                table: "MockRules",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_MockRules_PublicId",
                schema: "mock",
                table: "MockRules",
                column: "PublicId",
                unique: true);

            // The column has no foreign key, so this index alone serves lookups by spec version.
            migrationBuilder.CreateIndex(
                name: "IX_MockRules_SourceSpecVersionId",
                schema: "mock",
                table: "MockRules",
                column: "SourceSpecVersionId");

            // There is no filter, so MockCode is unique across all servers, soft-deleted ones
            // included. A deleted server's code stays taken.
            migrationBuilder.CreateIndex(
                name: "IX_MockServers_MockCode",
                schema: "mock",
                table: "MockServers",
                column: "MockCode",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_MockServers_OrganizationId",
                schema: "mock",
                table: "MockServers",
                column: "OrganizationId");

            // This serves listing an organization's servers split by IsDeleted.
            migrationBuilder.CreateIndex(
                name: "IX_MockServers_OrganizationId_IsDeleted",
                schema: "mock",
                table: "MockServers",
                columns: new[] { "OrganizationId", "IsDeleted" });

            // This allows at most one non-deleted mock server per project. Soft-deleted servers
            // are outside the filter, so a project can get a new server after a deletion.
            migrationBuilder.CreateIndex(
                name: "IX_MockServers_ProjectId",
                schema: "mock",
                table: "MockServers",
                column: "ProjectId",
                unique: true,
                filter: "[IsDeleted] = 0");

            migrationBuilder.CreateIndex(
                name: "IX_MockServers_PublicId",
                schema: "mock",
                table: "MockServers",
                column: "PublicId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OrgBuiltInRuleOverrides_OrganizationId",
                schema: "mock",
                table: "OrgBuiltInRuleOverrides",
                column: "OrganizationId");

            // There is one override per defaults row, condition type, data type and details. There
            // is no filter because this table has no IsDeleted.
            migrationBuilder.CreateIndex(
                name: "IX_OrgBuiltInRuleOverrides_OrgDefaultsId_ConditionType_DataType_ConditionDetails",
                schema: "mock",
                table: "OrgBuiltInRuleOverrides",
                columns: new[] { "OrgDefaultsId", "ConditionType", "DataType", "ConditionDetails" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OrgBuiltInRuleOverrides_PublicId",
                schema: "mock",
                table: "OrgBuiltInRuleOverrides",
                column: "PublicId",
                unique: true);

            // This allows exactly one defaults row per organization.
            migrationBuilder.CreateIndex(
                name: "IX_OrgMockServerDefaults_OrganizationId",
                schema: "mock",
                table: "OrgMockServerDefaults",
                column: "OrganizationId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_OrgMockServerDefaults_PublicId",
                schema: "mock",
                table: "OrgMockServerDefaults",
                column: "PublicId",
                unique: true);

            // Only non-deleted rules must be unique per defaults row, condition type, details and
            // data type. A soft-deleted rule does not block re-creating it.
            migrationBuilder.CreateIndex(
                name: "IX_OrgSmartMockMatchingRules_OrgDefaultsId_ConditionType_ConditionDetails_DataType",
                schema: "mock",
                table: "OrgSmartMockMatchingRules",
                columns: new[] { "OrgDefaultsId", "ConditionType", "ConditionDetails", "DataType" },
                unique: true,
                filter: "[IsDeleted] = 0");

            // This lets the enabled rules of a defaults row be read in SortOrder.
            migrationBuilder.CreateIndex(
                name: "IX_OrgSmartMockMatchingRules_OrgDefaultsId_IsEnabled_SortOrder",
                schema: "mock",
                table: "OrgSmartMockMatchingRules",
                columns: new[] { "OrgDefaultsId", "IsEnabled", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_OrgSmartMockMatchingRules_PublicId",
                schema: "mock",
                table: "OrgSmartMockMatchingRules",
                column: "PublicId",
                unique: true);

            // This lets a server's enabled rules be read split by IsBuiltIn and in SortOrder.
            migrationBuilder.CreateIndex(
                name: "IX_SmartMockMatchingRules_MockServerId_IsEnabled_IsBuiltIn_SortOrder",
                schema: "mock",
                table: "SmartMockMatchingRules",
                columns: new[] { "MockServerId", "IsEnabled", "IsBuiltIn", "SortOrder" });

            migrationBuilder.CreateIndex(
                name: "IX_SmartMockMatchingRules_OrganizationId",
                schema: "mock",
                table: "SmartMockMatchingRules",
                column: "OrganizationId");

            migrationBuilder.CreateIndex(
                name: "IX_SmartMockMatchingRules_PublicId",
                schema: "mock",
                table: "SmartMockMatchingRules",
                column: "PublicId",
                unique: true);

            // Year and Month are separate ints, so this key allows one counter per organization
            // per calendar month.
            migrationBuilder.CreateIndex(
                name: "IX_UsageCounters_OrganizationId_Year_Month",
                schema: "mock",
                table: "UsageCounters",
                columns: new[] { "OrganizationId", "Year", "Month" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UsageCounters_PublicId",
                schema: "mock",
                table: "UsageCounters",
                column: "PublicId",
                unique: true);

            // CreatedAt alone serves time-range scans across all organizations.
            migrationBuilder.CreateIndex(
                name: "IX_UsageRecords_CreatedAt",
                schema: "mock",
                table: "UsageRecords",
                column: "CreatedAt");

            // INCLUDE ProjectId lets a per-organization time-range query read ProjectId from the
            // index without a lookup.
            migrationBuilder.CreateIndex(
                name: "IX_UsageRecords_OrganizationId_CreatedAt",
                schema: "mock",
                table: "UsageRecords",
                columns: new[] { "OrganizationId", "CreatedAt" })
                .Annotation("SqlServer:Include", new[] { "ProjectId" });

            migrationBuilder.CreateIndex(
                name: "IX_UsageRecords_PublicId",
                schema: "mock",
                table: "UsageRecords",
                column: "PublicId",
                unique: true);
        }
    }
}
