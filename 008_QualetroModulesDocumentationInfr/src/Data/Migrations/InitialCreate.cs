/*
 * Creates the module's SQL Server schema for its EF Core model, and drops its tables again on
 * rollback. Up runs in three phases. It first makes sure the schema exists. It then creates the
 * tables in an order where every foreign key's target already exists: tables with no foreign keys,
 * then Documentations, then DocVersions, then the per-documentation and per-version tables, and
 * last the two analytics tables that point at both ApiSpecSnapshots and DocPages. Only after that
 * does it add every index. Deletes cascade from Documentations to DocVersions and from DocVersions
 * to the content tables; every foreign key left at no action would otherwise form a second cascade
 * path or a self-cycle, which SQL Server refuses. Down drops the tables, with DocVersions and
 * Documentations last.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable
namespace Qualetro.Modules.Documentation.Infrastructure.Data.Migrations;

/// <inheritdoc />
public partial class InitialCreate : Migration
{
    /// <summary>
    /// Creates the documentation schema and every table of the DocumentationDbContext model, with
    /// their keys, foreign keys and indexes, as the EF Core SQL Server migration generator writes
    /// them for the entity configurations in Data/Configurations.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // EnsureSchema creates the schema only when it is missing, so Up does not fail on a
        // database where it already exists. Every CreateTable and CreateIndex below names this
        // schema explicitly rather than relying on the connection's default schema. Down never
        // drops it, so the empty schema is left in place after a rollback.
        migrationBuilder.EnsureSchema(
            name: "documentation");

        // Has no foreign keys, so it can be created first. DocumentationId is a plain bigint: the
        // database does not check that it names an existing Documentations row, and no cascade
        // removes image rows when a documentation is hard-deleted. The Identity annotation "1, 1"
        // makes SQL Server assign Id itself, starting at 1 and stepping by 1, so inserts must not
        // supply Id.
        migrationBuilder.CreateTable(
            name: "DocImages",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocumentationId = table.Column<long>(type: "bigint", nullable: false),
                FileName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Width = table.Column<int>(type: "int", nullable: false),
                Height = table.Column<int>(type: "int", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
            },
            constraints: table =>
            {
                // Id is the clustered key. The separate PublicId column gets its own unique index
                // further down rather than being part of the key.
                table.PrimaryKey("PK_DocImages", x => x.Id);
            });

        // DocPageId is not a foreign key. The cascade that removes DocPages rows with their
        // version therefore never reaches revisions, which stay until deleted on their own.
        // RowVersion is a SQL Server rowversion: the server writes a new value on every insert and
        // update, and EF includes the loaded value in the WHERE clause of updates. When another
        // writer changed the row in between, zero rows match and EF raises a
        // DbUpdateConcurrencyException instead of overwriting.
        migrationBuilder.CreateTable(
            name: "DocPageRevisions",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocPageId = table.Column<long>(type: "bigint", nullable: false),
                Title = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Content = table.Column<string>(type: "nvarchar(max)", nullable: false),
                StructuredContent = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Icon = table.Column<string>(type: "nvarchar(max)", nullable: true),
                PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
            },
            constraints: table =>
            {
                // Keyed only on Id; the unique index on PublicId is added after all tables exist.
                table.PrimaryKey("PK_DocPageRevisions", x => x.Id);
            });

        // Root table of the schema. DocVersions, PortalDailyVisitors, PortalSearchQueries,
        // PortalBuilds, PortalDeployments, PortalPreviews, PageFeedbacks and PortalPageViews all
        // reference its Id. Deletion is normally soft, through IsDeleted, DeletedAt and DeletedBy.
        // A soft delete leaves the row and all foreign keys untouched, while the filtered indexes
        // below ignore rows with IsDeleted = 1. The defaultValue arguments become SQL Server
        // default constraints that fill columns an INSERT omits. For example, a row inserted by
        // plain SQL without Theme gets "clean", and one without EnableDarkMode gets 1. Non-null
        // columns with no default, such as PlaygroundEnvironmentIds, VersioningScheme,
        // ShowDeprecationInfo and RequireApproval, must always be supplied.
        migrationBuilder.CreateTable(
            name: "Documentations",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                ProjectId = table.Column<long>(type: "bigint", nullable: false),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                CustomDomain = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                CustomDomainVerified = table.Column<bool>(type: "bit", nullable: false),
                CustomDomainStatus = table.Column<string>(type: "nvarchar(30)", maxLength: 30, nullable: false, defaultValue: "None"),
                DnsVerificationToken = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: true),
                DnsVerificationError = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                DcvValidationToken = table.Column<string>(type: "nvarchar(max)", nullable: true),
                SslProvisioningStartedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                CustomDomainActivatedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                CustomDomainClaimedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                PortalSubdomain = table.Column<string>(type: "nvarchar(63)", maxLength: 63, nullable: true),
                LastHealthCheckAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                LastHealthCheckDnsValid = table.Column<bool>(type: "bit", nullable: true),
                LastHealthCheckSslValid = table.Column<bool>(type: "bit", nullable: true),
                LastHealthCheckError = table.Column<string>(type: "nvarchar(1000)", maxLength: 1000, nullable: true),
                ConsecutiveHealthCheckFailures = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                LogoUrl = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                LogoDarkUrl = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                LogoHref = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                LogoPosition = table.Column<string>(type: "nvarchar(8)", maxLength: 8, nullable: false, defaultValue: "left"),
                PrimaryColor = table.Column<string>(type: "nvarchar(9)", maxLength: 9, nullable: true),
                AccentColor = table.Column<string>(type: "nvarchar(9)", maxLength: 9, nullable: true),
                FaviconUrl = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                FooterText = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                PortalEnabled = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                Theme = table.Column<string>(type: "nvarchar(50)", maxLength: 50, nullable: false, defaultValue: "clean"),
                BackgroundColor = table.Column<string>(type: "nvarchar(9)", maxLength: 9, nullable: true),
                FontFamily = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                CodeFontFamily = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                CustomFontUrl = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                CustomCodeFontUrl = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                HeadingFontFamily = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                BodyFontWeight = table.Column<int>(type: "int", nullable: true),
                HeadingFontWeight = table.Column<int>(type: "int", nullable: true),
                BaseFontSize = table.Column<int>(type: "int", nullable: true),
                HeadingScalePercent = table.Column<int>(type: "int", nullable: true),
                EnableDarkMode = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                DefaultThemeMode = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false, defaultValue: "system"),
                ShowThemeToggle = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                SiteTitle = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: true),
                MetaDescription = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                OgImageUrl = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                HeadScripts = table.Column<string>(type: "nvarchar(max)", nullable: true),
                BodyScripts = table.Column<string>(type: "nvarchar(max)", nullable: true),
                EnableSearch = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                EnablePlayground = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                EnableCodeExamples = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                PlaygroundEnvironmentIds = table.Column<string>(type: "nvarchar(max)", nullable: false),
                EnableAiChat = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                EnableFeedback = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                EnableTableOfContents = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                HideQualetroBranding = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                ShowVersionSwitcher = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                VersionHistoryLimit = table.Column<int>(type: "int", nullable: true),
                ShowDeprecationInfo = table.Column<bool>(type: "bit", nullable: false),
                BackgroundImageUrl = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                BackgroundImageDarkUrl = table.Column<string>(type: "nvarchar(2048)", maxLength: 2048, nullable: true),
                ApiPrevNext = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                ApiReferenceLayout = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "standard"),
                ApiNavigationMode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "perEndpoint"),
                FolderLandingMode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "endpointOverview"),
                ContentWidthMode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "centered"),
                BackgroundDecoration = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: false, defaultValue: "none"),
                CodeBlockTheme = table.Column<string>(type: "nvarchar(24)", maxLength: 24, nullable: false, defaultValue: "github-dark"),
                EyebrowStyle = table.Column<string>(type: "nvarchar(12)", maxLength: 12, nullable: false, defaultValue: "section"),
                EnableCopyPageMarkdown = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                EnableDownloadApiSpec = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                EnableOpenInChatGpt = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                EnableOpenInClaude = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                PortalShowFullSchemaNames = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                VersioningScheme = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                RequireApproval = table.Column<bool>(type: "bit", nullable: false),
                ApproverUserIds = table.Column<string>(type: "nvarchar(max)", nullable: true),
                DefaultCodeLanguages = table.Column<string>(type: "nvarchar(max)", nullable: true),
                SchemaDisplayNames = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false, defaultValue: "short"),
                SchemaDisplayNamePrefix = table.Column<string>(type: "nvarchar(300)", maxLength: 300, nullable: true),
                ThemeOverrides = table.Column<string>(type: "nvarchar(max)", nullable: true),
                CustomCss = table.Column<string>(type: "nvarchar(max)", nullable: true),
                IsDeleted = table.Column<bool>(type: "bit", nullable: false),
                DeletedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                DeletedBy = table.Column<long>(type: "bigint", nullable: true),
                Type = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
            },
            constraints: table =>
            {
                // Only Id is the key here. The other uniqueness rules on this table (custom
                // domain, subdomain, project, PublicId) are separate filtered or plain unique
                // indexes added further down.
                table.PrimaryKey("PK_Documentations", x => x.Id);
            });

        // Has no foreign keys; rows belong to an organization only through the OrganizationId
        // value. PageType and Name have fixed lengths (20 and 128) rather than nvarchar(max). SQL
        // Server cannot use max-length columns as index keys, and both appear in the composite
        // indexes on this table further down.
        migrationBuilder.CreateTable(
            name: "OrgDocTemplates",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                PageType = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                Name = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                Content = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Description = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                SortOrder = table.Column<int>(type: "int", nullable: false),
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
                // Keyed on Id; uniqueness of names is handled by the filtered index on
                // OrganizationId, PageType and Name.
                table.PrimaryKey("PK_OrgDocTemplates", x => x.Id);
            });

        // Must be created after Documentations because of its DocumentationId foreign key. It must
        // also exist before every table that carries a DocVersionId. One row per version of a
        // documentation; VersionNumber is an int whose uniqueness per documentation is enforced by
        // a filtered index further down.
        migrationBuilder.CreateTable(
            name: "DocVersions",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocumentationId = table.Column<long>(type: "bigint", nullable: false),
                VersionNumber = table.Column<int>(type: "int", nullable: false),
                Status = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                Visibility = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                ClonedFromVersionId = table.Column<long>(type: "bigint", nullable: true),
                PublishedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                SearchIndex = table.Column<string>(type: "nvarchar(max)", nullable: true),
                ApprovedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                ApprovedBy = table.Column<long>(type: "bigint", nullable: true),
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
                // Id is the target both of this table's own ClonedFromVersionId and of the
                // DocVersionId column in the per-version tables created after it.
                table.PrimaryKey("PK_DocVersions", x => x.Id);
                // Self-reference with no delete action. A version row cannot be hard-deleted while
                // another version's ClonedFromVersionId still points at it; that clone has to be
                // removed or have its column set to null first. A null ClonedFromVersionId is not
                // checked, so versions with no source are allowed.
                table.ForeignKey(
                    name: "FK_DocVersions_DocVersions_ClonedFromVersionId",
                    column: x => x.ClonedFromVersionId,
                    principalSchema: "documentation",
                    principalTable: "DocVersions",
                    principalColumn: "Id");
                // Cascade: a hard delete of a Documentations row deletes its DocVersions rows in
                // the same statement. Setting IsDeleted does not fire this, because the row is
                // only updated.
                table.ForeignKey(
                    name: "FK_DocVersions_Documentations_DocumentationId",
                    column: x => x.DocumentationId,
                    principalSchema: "documentation",
                    principalTable: "Documentations",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Has no Id, PublicId or audit columns; a row is identified solely by the three columns of
        // its key.
        migrationBuilder.CreateTable(
            name: "PortalDailyVisitors",
            schema: "documentation",
            columns: table => new
            {
                DocumentationId = table.Column<long>(type: "bigint", nullable: false),
                VisitDate = table.Column<DateOnly>(type: "date", nullable: false),
                IpHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false)
            },
            constraints: table =>
            {
                // Composite primary key, so each (DocumentationId, VisitDate, IpHash) triple is
                // stored at most once. Example: the same IpHash visiting documentation 7 twice on
                // one date gives one row, and the second insert fails with a key violation. A
                // visit on the next date adds a second row. Counting rows for a documentation and
                // date therefore gives its distinct visitors that day. DocumentationId leads the
                // key, so per-documentation date ranges read a contiguous slice of the clustered
                // index.
                table.PrimaryKey("PK_PortalDailyVisitors", x => new { x.DocumentationId, x.VisitDate, x.IpHash });
                // Cascade: visitor rows go away with their documentation on a hard delete.
                table.ForeignKey(
                    name: "FK_PortalDailyVisitors_Documentations_DocumentationId",
                    column: x => x.DocumentationId,
                    principalSchema: "documentation",
                    principalTable: "Documentations",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // One row per documentation, search term and day, enforced by the unique index at the end
        // of Up. SearchCount defaults to 1, so a newly inserted row already counts its first
        // search, while ResultCount defaults to 0. SearchTerm is capped at 200 characters so that
        // it can be an index key.
        migrationBuilder.CreateTable(
            name: "PortalSearchQueries",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocumentationId = table.Column<long>(type: "bigint", nullable: false),
                SearchTerm = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                ResultCount = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                SearchDate = table.Column<DateOnly>(type: "date", nullable: false),
                SearchCount = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
            },
            constraints: table =>
            {
                // Id is the clustered key; the natural key (DocumentationId, SearchTerm,
                // SearchDate) is a separate unique index.
                table.PrimaryKey("PK_PortalSearchQueries", x => x.Id);
                // Cascade: search statistics are removed with their documentation.
                table.ForeignKey(
                    name: "FK_PortalSearchQueries_Documentations_DocumentationId",
                    column: x => x.DocumentationId,
                    principalSchema: "documentation",
                    principalTable: "Documentations",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Created after DocVersions, which it references, and before PageFeedbacks and
        // PortalPageViews, which reference it. SourceSpecId and SourceVersionId carry no foreign
        // keys in this schema, so the database does not check them. OpenApiSnapshot is non-null
        // nvarchar(max), so every row must carry the snapshot text.
        migrationBuilder.CreateTable(
            name: "ApiSpecSnapshots",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocVersionId = table.Column<long>(type: "bigint", nullable: false),
                SourceSpecId = table.Column<long>(type: "bigint", nullable: false),
                SourceVersionId = table.Column<long>(type: "bigint", nullable: false),
                SourceVersionNumber = table.Column<string>(type: "nvarchar(max)", nullable: false),
                SpecName = table.Column<string>(type: "nvarchar(max)", nullable: false),
                OpenApiSnapshot = table.Column<string>(type: "nvarchar(max)", nullable: false),
                PlaygroundEnabled = table.Column<bool>(type: "bit", nullable: false),
                EndpointCount = table.Column<int>(type: "int", nullable: false),
                EndpointAnnotations = table.Column<string>(type: "nvarchar(max)", nullable: true),
                EndpointSortOrders = table.Column<string>(type: "nvarchar(max)", nullable: true),
                TagSortOrders = table.Column<string>(type: "nvarchar(max)", nullable: true),
                FolderDescriptions = table.Column<string>(type: "nvarchar(max)", nullable: true),
                AutoSyncEnabled = table.Column<bool>(type: "bit", nullable: false),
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
                // Id is the target of the ApiSpecSnapshotId columns in PageFeedbacks and
                // PortalPageViews.
                table.PrimaryKey("PK_ApiSpecSnapshots", x => x.Id);
                // Cascade: deleting a DocVersions row, directly or through the cascade from
                // Documentations, deletes its snapshots.
                table.ForeignKey(
                    name: "FK_ApiSpecSnapshots_DocVersions_DocVersionId",
                    column: x => x.DocVersionId,
                    principalSchema: "documentation",
                    principalTable: "DocVersions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Per-version folders. Name and Slug are nvarchar(max) and have no index, so the database
        // does not enforce unique slugs within a version.
        migrationBuilder.CreateTable(
            name: "DocFolders",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocVersionId = table.Column<long>(type: "bigint", nullable: false),
                Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Slug = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Icon = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                IsSection = table.Column<bool>(type: "bit", nullable: false),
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
                // Id is only the clustered key; no column in this schema is a foreign key to it.
                table.PrimaryKey("PK_DocFolders", x => x.Id);
                // Cascade: folders are deleted with their version.
                table.ForeignKey(
                    name: "FK_DocFolders_DocVersions_DocVersionId",
                    column: x => x.DocVersionId,
                    principalSchema: "documentation",
                    principalTable: "DocVersions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Per-version pages. Slug and LegacySlug are nvarchar(max) with no index, so slug
        // uniqueness is not enforced by the database. PageType is stored as an int here, whereas
        // OrgDocTemplates stores its PageType as a string of up to 20 characters.
        migrationBuilder.CreateTable(
            name: "DocPages",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocVersionId = table.Column<long>(type: "bigint", nullable: false),
                Title = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Slug = table.Column<string>(type: "nvarchar(max)", nullable: false),
                LegacySlug = table.Column<string>(type: "nvarchar(max)", nullable: true),
                PageType = table.Column<int>(type: "int", nullable: false),
                Content = table.Column<string>(type: "nvarchar(max)", nullable: false),
                StructuredContent = table.Column<string>(type: "nvarchar(max)", nullable: true),
                Icon = table.Column<string>(type: "nvarchar(max)", nullable: true),
                IsLocked = table.Column<bool>(type: "bit", nullable: false),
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
                // Id is the target of the DocPageId foreign keys in PageFeedbacks and
                // PortalPageViews. It is not the target of DocPageRevisions.DocPageId, which has
                // no foreign key.
                table.PrimaryKey("PK_DocPages", x => x.Id);
                // Cascade: pages are deleted with their version, which in turn cascades to their
                // feedback and page-view rows.
                table.ForeignKey(
                    name: "FK_DocPages_DocVersions_DocVersionId",
                    column: x => x.DocVersionId,
                    principalSchema: "documentation",
                    principalTable: "DocVersions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Per-version snippets, with Content required and Description optional.
        migrationBuilder.CreateTable(
            name: "DocSnippets",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocVersionId = table.Column<long>(type: "bigint", nullable: false),
                Name = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Slug = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Content = table.Column<string>(type: "nvarchar(max)", nullable: false),
                Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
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
                // Id is the clustered key for snippet rows.
                table.PrimaryKey("PK_DocSnippets", x => x.Id);
                // Cascade: snippets are deleted with their version.
                table.ForeignKey(
                    name: "FK_DocSnippets_DocVersions_DocVersionId",
                    column: x => x.DocVersionId,
                    principalSchema: "documentation",
                    principalTable: "DocVersions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Per-version tree entries. ParentFolderId and ReferenceId are plain bigints with no
        // foreign keys, so the database neither checks that they name existing rows nor clears
        // them when those rows are deleted. A null ParentFolderId is allowed.
        migrationBuilder.CreateTable(
            name: "DocTreeItems",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocVersionId = table.Column<long>(type: "bigint", nullable: false),
                Type = table.Column<int>(type: "int", nullable: false),
                ParentFolderId = table.Column<long>(type: "bigint", nullable: true),
                SortOrder = table.Column<int>(type: "int", nullable: false),
                ReferenceId = table.Column<long>(type: "bigint", nullable: false),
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
                // Id is the clustered key for tree entries.
                table.PrimaryKey("PK_DocTreeItems", x => x.Id);
                // Cascade: tree entries are deleted with their version.
                table.ForeignKey(
                    name: "FK_DocTreeItems_DocVersions_DocVersionId",
                    column: x => x.DocVersionId,
                    principalSchema: "documentation",
                    principalTable: "DocVersions",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Build records tied both to a documentation and to one of its versions. PageCount,
        // FileSizeBytes and DurationMs are non-null with no default, so every insert must supply
        // them. FileSizeBytes and DurationMs are bigint, which allows values above the
        // 2,147,483,647 limit of int.
        migrationBuilder.CreateTable(
            name: "PortalBuilds",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocumentationId = table.Column<long>(type: "bigint", nullable: false),
                DocVersionId = table.Column<long>(type: "bigint", nullable: false),
                Status = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                ErrorMessage = table.Column<string>(type: "nvarchar(max)", nullable: true),
                BuildLog = table.Column<string>(type: "nvarchar(max)", nullable: true),
                PageCount = table.Column<int>(type: "int", nullable: false),
                FileSizeBytes = table.Column<long>(type: "bigint", nullable: false),
                DurationMs = table.Column<long>(type: "bigint", nullable: false),
                BlobStoragePath = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
            },
            constraints: table =>
            {
                // Id is the clustered key for build records.
                table.PrimaryKey("PK_PortalBuilds", x => x.Id);
                // No delete action. A DocVersions row that still has builds cannot be hard-deleted
                // by itself. A cascade here would give PortalBuilds a second cascade path from
                // Documentations, both directly and through DocVersions, which SQL Server does not
                // allow.
                table.ForeignKey(
                    name: "FK_PortalBuilds_DocVersions_DocVersionId",
                    column: x => x.DocVersionId,
                    principalSchema: "documentation",
                    principalTable: "DocVersions",
                    principalColumn: "Id");
                // Cascade: build records are deleted with their documentation.
                table.ForeignKey(
                    name: "FK_PortalBuilds_Documentations_DocumentationId",
                    column: x => x.DocumentationId,
                    principalSchema: "documentation",
                    principalTable: "Documentations",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // One deployment row per documentation and version, enforced by a unique index further
        // down. IsDefault, PageCount and FileSizeBytes have database defaults of false, 0 and 0.
        // No index or constraint limits how many rows of one documentation have IsDefault = 1.
        migrationBuilder.CreateTable(
            name: "PortalDeployments",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocumentationId = table.Column<long>(type: "bigint", nullable: false),
                DocVersionId = table.Column<long>(type: "bigint", nullable: false),
                VersionNumber = table.Column<int>(type: "int", nullable: false),
                BlobStoragePath = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: false),
                IsDefault = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                PageCount = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                FileSizeBytes = table.Column<long>(type: "bigint", nullable: false, defaultValue: 0L),
                PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
            },
            constraints: table =>
            {
                // Id is the clustered key for deployments.
                table.PrimaryKey("PK_PortalDeployments", x => x.Id);
                // No delete action, for the same second-path reason as the build table:
                // deployments block a hard delete of their version until they are gone.
                table.ForeignKey(
                    name: "FK_PortalDeployments_DocVersions_DocVersionId",
                    column: x => x.DocVersionId,
                    principalSchema: "documentation",
                    principalTable: "DocVersions",
                    principalColumn: "Id");
                // Cascade: deployments are deleted with their documentation.
                table.ForeignKey(
                    name: "FK_PortalDeployments_Documentations_DocumentationId",
                    column: x => x.DocumentationId,
                    principalSchema: "documentation",
                    principalTable: "Documentations",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Preview records per documentation and version. ExpiresAt and PreviewPath are nullable,
        // so a preview row can exist before either is known.
        migrationBuilder.CreateTable(
            name: "PortalPreviews",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocumentationId = table.Column<long>(type: "bigint", nullable: false),
                DocVersionId = table.Column<long>(type: "bigint", nullable: false),
                Status = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                PreviewPath = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                ExpiresAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                PageCount = table.Column<int>(type: "int", nullable: false),
                ErrorMessage = table.Column<string>(type: "nvarchar(max)", nullable: true),
                PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                CreatedBy = table.Column<long>(type: "bigint", nullable: true),
                ModifiedAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                ModifiedBy = table.Column<long>(type: "bigint", nullable: true),
                RowVersion = table.Column<byte[]>(type: "rowversion", rowVersion: true, nullable: false)
            },
            constraints: table =>
            {
                // Id is the clustered key for previews.
                table.PrimaryKey("PK_PortalPreviews", x => x.Id);
                // No delete action toward DocVersions, again because Documentations already
                // cascades here directly.
                table.ForeignKey(
                    name: "FK_PortalPreviews_DocVersions_DocVersionId",
                    column: x => x.DocVersionId,
                    principalSchema: "documentation",
                    principalTable: "DocVersions",
                    principalColumn: "Id");
                // Cascade: previews are deleted with their documentation.
                table.ForeignKey(
                    name: "FK_PortalPreviews_Documentations_DocumentationId",
                    column: x => x.DocumentationId,
                    principalSchema: "documentation",
                    principalTable: "Documentations",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
            });

        // Feedback can target either a page (DocPageId) or an API endpoint (ApiSpecSnapshotId plus
        // EndpointMethod and EndpointPath). Both ids are nullable, and no check constraint
        // requires exactly one of them. Must be created after ApiSpecSnapshots and DocPages, which
        // it references.
        migrationBuilder.CreateTable(
            name: "PageFeedbacks",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocPageId = table.Column<long>(type: "bigint", nullable: true),
                ApiSpecSnapshotId = table.Column<long>(type: "bigint", nullable: true),
                EndpointMethod = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                EndpointPath = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                DocumentationId = table.Column<long>(type: "bigint", nullable: false),
                IsPositive = table.Column<bool>(type: "bit", nullable: false),
                Comment = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                IpHash = table.Column<string>(type: "nvarchar(64)", maxLength: 64, nullable: false),
                CreatedAt = table.Column<DateTime>(type: "datetime2", nullable: false),
                PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
            },
            constraints: table =>
            {
                // Id is the clustered key for feedback rows.
                table.PrimaryKey("PK_PageFeedbacks", x => x.Id);
                // No delete action. Snapshots already cascade from DocVersions, as do pages that
                // cascade here, so a cascade would add a second path. A snapshot with feedback
                // rows cannot be hard-deleted until those rows are gone.
                table.ForeignKey(
                    name: "FK_PageFeedbacks_ApiSpecSnapshots_ApiSpecSnapshotId",
                    column: x => x.ApiSpecSnapshotId,
                    principalSchema: "documentation",
                    principalTable: "ApiSpecSnapshots",
                    principalColumn: "Id");
                // Cascade: deleting a page, including through the version cascade, deletes its
                // feedback.
                table.ForeignKey(
                    name: "FK_PageFeedbacks_DocPages_DocPageId",
                    column: x => x.DocPageId,
                    principalSchema: "documentation",
                    principalTable: "DocPages",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // No delete action toward Documentations, because a cascade would add a second
                // path next to Documentations, DocVersions, DocPages and then PageFeedbacks.
                // DocumentationId is required even on rows that also name a page or snapshot.
                table.ForeignKey(
                    name: "FK_PageFeedbacks_Documentations_DocumentationId",
                    column: x => x.DocumentationId,
                    principalSchema: "documentation",
                    principalTable: "Documentations",
                    principalColumn: "Id");
            });

        // Daily counters per page or per API endpoint rather than one row per view. ViewCount and
        // UniqueVisitors default to 0. The two filtered unique indexes further down allow at most
        // one row per target per ViewDate.
        migrationBuilder.CreateTable(
            name: "PortalPageViews",
            schema: "documentation",
            columns: table => new
            {
                Id = table.Column<long>(type: "bigint", nullable: false)
                    .Annotation("SqlServer:Identity", "1, 1"),
                OrganizationId = table.Column<long>(type: "bigint", nullable: false),
                DocPageId = table.Column<long>(type: "bigint", nullable: true),
                ApiSpecSnapshotId = table.Column<long>(type: "bigint", nullable: true),
                EndpointMethod = table.Column<string>(type: "nvarchar(10)", maxLength: 10, nullable: true),
                EndpointPath = table.Column<string>(type: "nvarchar(512)", maxLength: 512, nullable: true),
                DocumentationId = table.Column<long>(type: "bigint", nullable: false),
                ViewDate = table.Column<DateOnly>(type: "date", nullable: false),
                ViewCount = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                UniqueVisitors = table.Column<int>(type: "int", nullable: false, defaultValue: 0),
                PublicId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
            },
            constraints: table =>
            {
                // Id is the clustered key; the per-day uniqueness lives in the filtered indexes.
                table.PrimaryKey("PK_PortalPageViews", x => x.Id);
                // No delete action toward ApiSpecSnapshots, for the same second-path reason as in
                // PageFeedbacks.
                table.ForeignKey(
                    name: "FK_PortalPageViews_ApiSpecSnapshots_ApiSpecSnapshotId",
                    column: x => x.ApiSpecSnapshotId,
                    principalSchema: "documentation",
                    principalTable: "ApiSpecSnapshots",
                    principalColumn: "Id");
                // Cascade: a page's view counters are deleted with the page.
                table.ForeignKey(
                    name: "FK_PortalPageViews_DocPages_DocPageId",
                    column: x => x.DocPageId,
                    principalSchema: "documentation",
                    principalTable: "DocPages",
                    principalColumn: "Id",
                    onDelete: ReferentialAction.Cascade);
                // No delete action toward Documentations, matching PageFeedbacks.
                table.ForeignKey(
                    name: "FK_PortalPageViews_Documentations_DocumentationId",
                    column: x => x.DocumentationId,
                    principalSchema: "documentation",
                    principalTable: "Documentations",
                    principalColumn: "Id");
            });

        // SQL Server does not index foreign key columns on its own. Each non-unique index on a
        // DocVersionId, DocumentationId or ClonedFromVersionId column lets joins, and the
        // reference checks that run when a parent row is deleted, seek instead of scanning the
        // child table.
        migrationBuilder.CreateIndex(
            name: "IX_ApiSpecSnapshots_DocVersionId",
            schema: "documentation",
            table: "ApiSpecSnapshots",
            column: "DocVersionId");

        // A unique index exists on PublicId in every table that has that column, so lookups by
        // PublicId are index seeks. An insert that repeats an existing Guid in the same table
        // fails.
        migrationBuilder.CreateIndex(
            name: "IX_ApiSpecSnapshots_PublicId",
            schema: "documentation",
            table: "ApiSpecSnapshots",
            column: "PublicId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_DocFolders_DocVersionId",
            schema: "documentation",
            table: "DocFolders",
            column: "DocVersionId");

        migrationBuilder.CreateIndex(
            name: "IX_DocFolders_PublicId",
            schema: "documentation",
            table: "DocFolders",
            column: "PublicId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_DocImages_PublicId",
            schema: "documentation",
            table: "DocImages",
            column: "PublicId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_DocPageRevisions_PublicId",
            schema: "documentation",
            table: "DocPageRevisions",
            column: "PublicId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_DocPages_DocVersionId",
            schema: "documentation",
            table: "DocPages",
            column: "DocVersionId");

        migrationBuilder.CreateIndex(
            name: "IX_DocPages_PublicId",
            schema: "documentation",
            table: "DocPages",
            column: "PublicId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_DocSnippets_DocVersionId",
            schema: "documentation",
            table: "DocSnippets",
            column: "DocVersionId");

        migrationBuilder.CreateIndex(
            name: "IX_DocSnippets_PublicId",
            schema: "documentation",
            table: "DocSnippets",
            column: "PublicId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_DocTreeItems_DocVersionId",
            schema: "documentation",
            table: "DocTreeItems",
            column: "DocVersionId");

        migrationBuilder.CreateIndex(
            name: "IX_DocTreeItems_PublicId",
            schema: "documentation",
            table: "DocTreeItems",
            column: "PublicId",
            unique: true);

        // Filtered unique index: only rows with a non-null CustomDomain that are not soft-deleted
        // and are verified take part. Example: two live documentations can both hold the same
        // unverified CustomDomain. Once one of them has CustomDomainVerified = 1, marking the
        // second as verified for that domain fails. Soft-deleting the verified one frees the
        // domain again.
        migrationBuilder.CreateIndex(
            name: "IX_Documentations_CustomDomain",
            schema: "documentation",
            table: "Documentations",
            column: "CustomDomain",
            unique: true,
            filter: "[CustomDomain] IS NOT NULL AND [IsDeleted] = 0 AND [CustomDomainVerified] = 1");

        // Serves queries that filter Documentations by organization alone.
        migrationBuilder.CreateIndex(
            name: "IX_Documentations_OrganizationId",
            schema: "documentation",
            table: "Documentations",
            column: "OrganizationId");

        // Composite index for lookups by organization and project together. It is not unique;
        // uniqueness per project comes from the filtered index on ProjectId.
        migrationBuilder.CreateIndex(
            name: "IX_Documentations_OrgId_ProjectId",
            schema: "documentation",
            table: "Documentations",
            columns: new[] { "OrganizationId", "ProjectId" });

        // Unique among live rows that have a subdomain. Any number of rows may leave
        // PortalSubdomain null, and a soft-deleted documentation no longer blocks its subdomain.
        migrationBuilder.CreateIndex(
            name: "IX_Documentations_PortalSubdomain",
            schema: "documentation",
            table: "Documentations",
            column: "PortalSubdomain",
            unique: true,
            filter: "[PortalSubdomain] IS NOT NULL AND [IsDeleted] = 0");

        // At most one live documentation per ProjectId. Soft-deleted rows are outside the filter,
        // so a project whose documentation was soft-deleted can get a new one without a key
        // violation.
        migrationBuilder.CreateIndex(
            name: "IX_Documentations_ProjectId",
            schema: "documentation",
            table: "Documentations",
            column: "ProjectId",
            unique: true,
            filter: "[IsDeleted] = 0");

        migrationBuilder.CreateIndex(
            name: "IX_Documentations_PublicId",
            schema: "documentation",
            table: "Documentations",
            column: "PublicId",
            unique: true);

        // Lets the check that runs when a version is hard-deleted find versions cloned from it
        // without scanning the table.
        migrationBuilder.CreateIndex(
            name: "IX_DocVersions_ClonedFromVersionId",
            schema: "documentation",
            table: "DocVersions",
            column: "ClonedFromVersionId");

        migrationBuilder.CreateIndex(
            name: "IX_DocVersions_DocumentationId",
            schema: "documentation",
            table: "DocVersions",
            column: "DocumentationId");

        // VersionNumber is unique per documentation among live versions only. Example:
        // documentation 3 may have a soft-deleted version 2 and a live version 2, but not two live
        // version 2 rows.
        migrationBuilder.CreateIndex(
            name: "IX_DocVersions_DocumentationId_VersionNumber",
            schema: "documentation",
            table: "DocVersions",
            columns: new[] { "DocumentationId", "VersionNumber" },
            unique: true,
            filter: "[IsDeleted] = 0");

        migrationBuilder.CreateIndex(
            name: "IX_DocVersions_OrganizationId",
            schema: "documentation",
            table: "DocVersions",
            column: "OrganizationId");

        migrationBuilder.CreateIndex(
            name: "IX_DocVersions_PublicId",
            schema: "documentation",
            table: "DocVersions",
            column: "PublicId",
            unique: true);

        // Template lookups by organization alone.
        migrationBuilder.CreateIndex(
            name: "IX_OrgDocTemplates_OrganizationId",
            schema: "documentation",
            table: "OrgDocTemplates",
            column: "OrganizationId");

        // Lists an organization's templates for one page type. This is a non-unique index;
        // uniqueness is handled by the next index.
        migrationBuilder.CreateIndex(
            name: "IX_OrgDocTemplates_OrgId_PageType",
            schema: "documentation",
            table: "OrgDocTemplates",
            columns: new[] { "OrganizationId", "PageType" });

        // Among live templates, an organization cannot have two with the same PageType and Name. A
        // soft-deleted template keeps its name but no longer blocks a new one.
        migrationBuilder.CreateIndex(
            name: "IX_OrgDocTemplates_OrgId_PageType_Name",
            schema: "documentation",
            table: "OrgDocTemplates",
            columns: new[] { "OrganizationId", "PageType", "Name" },
            unique: true,
            filter: "[IsDeleted] = 0");

        migrationBuilder.CreateIndex(
            name: "IX_OrgDocTemplates_PublicId",
            schema: "documentation",
            table: "OrgDocTemplates",
            column: "PublicId",
            unique: true);

        // Feedback for one snapshot in CreatedAt order. Rows with a null ApiSpecSnapshotId are
        // also in this index, since it is not filtered.
        migrationBuilder.CreateIndex(
            name: "IX_PageFeedbacks_ApiSpecSnapshotId_CreatedAt",
            schema: "documentation",
            table: "PageFeedbacks",
            columns: new[] { "ApiSpecSnapshotId", "CreatedAt" });

        // Feedback for one page in CreatedAt order, so time-ranged reads on a page seek directly.
        migrationBuilder.CreateIndex(
            name: "IX_PageFeedbacks_DocPageId_CreatedAt",
            schema: "documentation",
            table: "PageFeedbacks",
            columns: new[] { "DocPageId", "CreatedAt" });

        // Feedback across a whole documentation, ordered by CreatedAt, for time-ranged reads.
        migrationBuilder.CreateIndex(
            name: "IX_PageFeedbacks_DocumentationId_CreatedAt",
            schema: "documentation",
            table: "PageFeedbacks",
            columns: new[] { "DocumentationId", "CreatedAt" });

        migrationBuilder.CreateIndex(
            name: "IX_PageFeedbacks_OrganizationId",
            schema: "documentation",
            table: "PageFeedbacks",
            column: "OrganizationId");

        migrationBuilder.CreateIndex(
            name: "IX_PageFeedbacks_PublicId",
            schema: "documentation",
            table: "PageFeedbacks",
            column: "PublicId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PortalBuilds_DocumentationId",
            schema: "documentation",
            table: "PortalBuilds",
            column: "DocumentationId");

        // Finds a documentation's builds in a given Status without reading its other builds.
        migrationBuilder.CreateIndex(
            name: "IX_PortalBuilds_DocumentationId_Status",
            schema: "documentation",
            table: "PortalBuilds",
            columns: new[] { "DocumentationId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_PortalBuilds_DocVersionId",
            schema: "documentation",
            table: "PortalBuilds",
            column: "DocVersionId");

        migrationBuilder.CreateIndex(
            name: "IX_PortalBuilds_OrganizationId",
            schema: "documentation",
            table: "PortalBuilds",
            column: "OrganizationId");

        migrationBuilder.CreateIndex(
            name: "IX_PortalBuilds_PublicId",
            schema: "documentation",
            table: "PortalBuilds",
            column: "PublicId",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PortalDeployments_DocumentationId",
            schema: "documentation",
            table: "PortalDeployments",
            column: "DocumentationId");

        // A documentation has at most one deployment row per version. Deploying the same version
        // again has to update the existing row; a second insert for the pair fails.
        migrationBuilder.CreateIndex(
            name: "IX_PortalDeployments_DocumentationId_DocVersionId",
            schema: "documentation",
            table: "PortalDeployments",
            columns: new[] { "DocumentationId", "DocVersionId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_PortalDeployments_DocVersionId",
            schema: "documentation",
            table: "PortalDeployments",
            column: "DocVersionId");

        migrationBuilder.CreateIndex(
            name: "IX_PortalDeployments_OrganizationId",
            schema: "documentation",
            table: "PortalDeployments",
            column: "OrganizationId");

        migrationBuilder.CreateIndex(
            name: "IX_PortalDeployments_PublicId",
            schema: "documentation",
            table: "PortalDeployments",
            column: "PublicId",
            unique: true);

        // Unique per endpoint per day for rows tied to a snapshot. Worked key width: bigint 8 +
        // nvarchar(10) 20 + nvarchar(512) 1024 + date 3 = 1055 bytes, which is why EndpointPath is
        // bounded rather than nvarchar(max). SQL Server unique indexes treat NULLs as equal
        // values, so two rows for one snapshot and day with null method and path also collide.
        migrationBuilder.CreateIndex(
            name: "IX_PortalPageViews_ApiTarget_ViewDate",
            schema: "documentation",
            table: "PortalPageViews",
            columns: new[] { "ApiSpecSnapshotId", "EndpointMethod", "EndpointPath", "ViewDate" },
            unique: true,
            filter: "[ApiSpecSnapshotId] IS NOT NULL");

        // One counter row per page per ViewDate. Rows for API endpoints have a null DocPageId and
        // fall outside this filter.
        migrationBuilder.CreateIndex(
            name: "IX_PortalPageViews_DocPageId_ViewDate",
            schema: "documentation",
            table: "PortalPageViews",
            columns: new[] { "DocPageId", "ViewDate" },
            unique: true,
            filter: "[DocPageId] IS NOT NULL");

        // Per-documentation page-view reads over a date range.
        migrationBuilder.CreateIndex(
            name: "IX_PortalPageViews_DocumentationId_ViewDate",
            schema: "documentation",
            table: "PortalPageViews",
            columns: new[] { "DocumentationId", "ViewDate" });

        migrationBuilder.CreateIndex(
            name: "IX_PortalPageViews_OrganizationId",
            schema: "documentation",
            table: "PortalPageViews",
            column: "OrganizationId");

        migrationBuilder.CreateIndex(
            name: "IX_PortalPageViews_PublicId",
            schema: "documentation",
            table: "PortalPageViews",
            column: "PublicId",
            unique: true);

        // Finds a documentation's previews in a given Status.
        migrationBuilder.CreateIndex(
            name: "IX_PortalPreviews_DocumentationId_Status",
            schema: "documentation",
            table: "PortalPreviews",
            columns: new[] { "DocumentationId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_PortalPreviews_DocVersionId",
            schema: "documentation",
            table: "PortalPreviews",
            column: "DocVersionId");

        migrationBuilder.CreateIndex(
            name: "IX_PortalPreviews_OrganizationId",
            schema: "documentation",
            table: "PortalPreviews",
            column: "OrganizationId");

        migrationBuilder.CreateIndex(
            name: "IX_PortalPreviews_PublicId",
            schema: "documentation",
            table: "PortalPreviews",
            column: "PublicId",
            unique: true);

        // Per-documentation search statistics over a date range.
        migrationBuilder.CreateIndex(
            name: "IX_PortalSearchQueries_DocumentationId_SearchDate",
            schema: "documentation",
            table: "PortalSearchQueries",
            columns: new[] { "DocumentationId", "SearchDate" });

        migrationBuilder.CreateIndex(
            name: "IX_PortalSearchQueries_OrganizationId",
            schema: "documentation",
            table: "PortalSearchQueries",
            column: "OrganizationId");

        migrationBuilder.CreateIndex(
            name: "IX_PortalSearchQueries_PublicId",
            schema: "documentation",
            table: "PortalSearchQueries",
            column: "PublicId",
            unique: true);

        // Not filtered: each documentation, SearchTerm and SearchDate occurs once. Example: a
        // second search for the same term on the same day for documentation 5 must raise
        // SearchCount on the existing row, because inserting a new row fails. The same term on the
        // next day starts a new row.
        migrationBuilder.CreateIndex(
            name: "IX_PortalSearchQueries_Unique",
            schema: "documentation",
            table: "PortalSearchQueries",
            columns: new[] { "DocumentationId", "SearchTerm", "SearchDate" },
            unique: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables of the model that nothing references; dropped first.
        migrationBuilder.DropTable(
            name: "DocImages",
            schema: "documentation");

        // Revisions have no foreign keys in either direction, so their position in the drop order
        // does not matter.
        migrationBuilder.DropTable(
            name: "DocPageRevisions",
            schema: "documentation");

        // Previews reference Documentations and DocVersions, so they must go before those two
        // tables are dropped.
        migrationBuilder.DropTable(
            name: "PortalPreviews",
            schema: "documentation");

        migrationBuilder.DropTable(
            name: "ApiSpecSnapshots",
            schema: "documentation");

        // Snippets only reference DocVersions, which is dropped later.
        migrationBuilder.DropTable(
            name: "DocSnippets",
            schema: "documentation");

        // Tree items only reference DocVersions; their ParentFolderId and ReferenceId are not
        // foreign keys.
        migrationBuilder.DropTable(
            name: "DocTreeItems",
            schema: "documentation");

        // Templates have no foreign keys at all.
        migrationBuilder.DropTable(
            name: "OrgDocTemplates",
            schema: "documentation");

        // Feedback references DocPages and must be dropped before DocPages, which is dropped
        // further down.
        migrationBuilder.DropTable(
            name: "PageFeedbacks",
            schema: "documentation");

        // Builds hold no-action references to DocVersions and Documentations and are dropped
        // before both.
        migrationBuilder.DropTable(
            name: "PortalBuilds",
            schema: "documentation");

        // Dropping this table also removes its composite primary key.
        migrationBuilder.DropTable(
            name: "PortalDailyVisitors",
            schema: "documentation");

        // Deployments are dropped before DocVersions and Documentations, which they reference.
        migrationBuilder.DropTable(
            name: "PortalDeployments",
            schema: "documentation");

        // Page views reference DocPages, so they are dropped before it, along with their filtered
        // unique indexes.
        migrationBuilder.DropTable(
            name: "PortalPageViews",
            schema: "documentation");

        // Dropping the table removes its unique index on DocumentationId, SearchTerm and
        // SearchDate with it.
        migrationBuilder.DropTable(
            name: "PortalSearchQueries",
            schema: "documentation");

        // Folders reference only DocVersions.
        migrationBuilder.DropTable(
            name: "DocFolders",
            schema: "documentation");

        // Dropped only after PageFeedbacks and PortalPageViews, the tables holding foreign keys to
        // it.
        migrationBuilder.DropTable(
            name: "DocPages",
            schema: "documentation");

        // Dropped after every table carrying a DocVersionId foreign key. Its own self-reference
        // goes with it.
        migrationBuilder.DropTable(
            name: "DocVersions",
            schema: "documentation");

        // Dropped last, because foreign keys in the other tables point at it directly or through
        // DocVersions. The documentation schema itself stays in the database.
        migrationBuilder.DropTable(
            name: "Documentations",
            schema: "documentation");
    }
}
