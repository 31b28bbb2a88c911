/*
 * Entity Framework Core context for the documentation module's tables, passing its options and an
 * optional tenant context to the shared AuditableDbContext base. Each DbSet property returns
 * Set<T>() for one domain entity. Model building puts everything in the documentation schema, then
 * runs the base setup and this assembly's entity configurations.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Shared.Data;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Documentation.Infrastructure.Data;

public class DocumentationDbContext : AuditableDbContext
{
    /// <summary>
    /// Default schema for every table of this context. The design-time factory names the same
    /// schema as a literal for the migrations history table, so the two values must stay equal.
    /// </summary>
    public const string SchemaName = "documentation";

    public DocumentationDbContext(
        DbContextOptions<DocumentationDbContext> options,
        ITenantContext? tenant = null)
        : base(options, tenant)
    {
    }

    /// <summary>
    /// Fully qualified because a bare Documentation here would resolve to the
    /// Qualetro.Modules.Documentation namespace rather than the entity type.
    /// </summary>
    public DbSet<Domain.Entities.Documentation> Documentations => Set<Domain.Entities.Documentation>();
    public DbSet<DocVersion> DocVersions => Set<DocVersion>();
    public DbSet<DocPage> DocPages => Set<DocPage>();
    public DbSet<DocFolder> DocFolders => Set<DocFolder>();
    public DbSet<DocTreeItem> DocTreeItems => Set<DocTreeItem>();
    public DbSet<ApiSpecSnapshot> ApiSpecSnapshots => Set<ApiSpecSnapshot>();
    public DbSet<PortalBuild> PortalBuilds => Set<PortalBuild>();
    public DbSet<PortalPreview> PortalPreviews => Set<PortalPreview>();
    public DbSet<PageFeedback> PageFeedbacks => Set<PageFeedback>();
    public DbSet<DocSnippet> DocSnippets => Set<DocSnippet>();
    public DbSet<PortalPageView> PortalPageViews => Set<PortalPageView>();
    public DbSet<PortalDailyVisitor> PortalDailyVisitors => Set<PortalDailyVisitor>();
    public DbSet<PortalSearchQuery> PortalSearchQueries => Set<PortalSearchQuery>();
    public DbSet<PortalDeployment> PortalDeployments => Set<PortalDeployment>();
    public DbSet<OrgDocTemplate> OrgDocTemplates => Set<OrgDocTemplate>();
    public DbSet<DocImage> DocImages => Set<DocImage>();
    public DbSet<DocPageRevision> DocPageRevisions => Set<DocPageRevision>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasDefaultSchema(SchemaName);
        base.OnModelCreating(modelBuilder);
        // Applied last so the per-entity configuration classes in this assembly can override
        // mappings set earlier by the schema default or by the base class.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(DocumentationDbContext).Assembly);
    }
}
