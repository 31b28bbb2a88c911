/*
 * Loads live pages, plans their slug changes in memory with PlanMigrations, applies each approved
 * change as its own single-row update, then does the same for live folders. Pages also keep their
 * previous slug in LegacySlug; folders only get the new slug. Conflicts are judged against the
 * loaded snapshot, not re-checked in the database. Blocked rows are logged after both passes, and
 * a summary is logged only when at least one row moved.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.Text;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

/// <summary>
/// One-off backfill that re-slugs doc pages and folders from their titles.
/// A row is a migration candidate only when its current slug matches the
/// legacy transliteration of its title — that scopes it to generated slugs,
/// never to a page someone deliberately renamed in the editor. Rows whose new
/// slug is already taken by a live sibling keep their old slug.
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class BackfillDocSlugTransliterationJob(
    DocumentationDbContext dbContext,
    ILogger<BackfillDocSlugTransliterationJob> logger)
{
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        var pages = await dbContext.DocPages
            .Where(p => !p.IsDeleted)
            .Select(p => new SlugRow(p.Id, p.DocVersionId, p.Title, p.Slug))
            .ToListAsync(cancellationToken);

        // The fallback text goes to both slug generators for this row kind.
        var pagePlan = PlanMigrations(pages, "page");
        foreach (var migration in pagePlan.Migrations)
        {
            // ExecuteUpdateAsync runs the update directly without the change tracker, so there is
            // one round trip per migration and no SaveChanges call.
            await dbContext.DocPages
                .Where(p => p.Id == migration.Id)
                .ExecuteUpdateAsync(
                    setters => setters
                        .SetProperty(p => p.Slug, migration.NewSlug)
                        .SetProperty(p => p.LegacySlug, migration.OldSlug),
                    cancellationToken);
        }

        var folders = await dbContext.DocFolders
            .Where(f => !f.IsDeleted)
            .Select(f => new SlugRow(f.Id, f.DocVersionId, f.Name, f.Slug))
            .ToListAsync(cancellationToken);

        var folderPlan = PlanMigrations(folders, "folder");
        foreach (var migration in folderPlan.Migrations)
        {
            await dbContext.DocFolders
                .Where(f => f.Id == migration.Id)
                .ExecuteUpdateAsync(
                    setters => setters.SetProperty(f => f.Slug, migration.NewSlug),
                    cancellationToken);
        }

        foreach (var blocked in pagePlan.Blocked.Concat(folderPlan.Blocked))
        {
            logger.LogWarning(
                "Doc slug backfill kept '{OldSlug}' on row {RowId} — '{NewSlug}' is already taken in version {VersionId}",
                blocked.OldSlug, blocked.Id, blocked.NewSlug, blocked.DocVersionId);
        }

        if (pagePlan.Migrations.Count > 0 || folderPlan.Migrations.Count > 0)
        {
            logger.LogInformation(
                "Doc slug transliteration backfill: {PageCount} page(s) and {FolderCount} folder(s) migrated",
                pagePlan.Migrations.Count, folderPlan.Migrations.Count);
        }
    }

    internal static SlugMigrationPlan PlanMigrations(IReadOnlyList<SlugRow> rows, string fallback)
    {
        // Built from every loaded row before any change, one case-insensitive set per version, so
        // a new slug that differs only in letter case from a sibling's slug counts as taken.
        var liveSlugs = rows
            .GroupBy(r => r.DocVersionId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(r => r.Slug).ToHashSet(StringComparer.OrdinalIgnoreCase));

        var migrations = new List<SlugMigration>();
        var blocked = new List<SlugMigration>();

        foreach (var row in rows)
        {
            var legacy = SlugGenerator.GenerateLegacy(row.Text, fallback);
            var fresh = SlugGenerator.Generate(row.Text, fallback);

            // Ordinal comparisons: the current slug must match the legacy output exactly,
            // including case, and the two generators must disagree.
            var isCandidate = !string.Equals(legacy, fresh, StringComparison.Ordinal)
                              && string.Equals(row.Slug, legacy, StringComparison.Ordinal);
            if (!isCandidate)
            {
                continue;
            }

            var migration = new SlugMigration(row.Id, row.DocVersionId, row.Slug, fresh);
            // Every row's version was grouped above, so this lookup always finds a set.
            var versionSlugs = liveSlugs[row.DocVersionId];
            // Add fails when the new slug is already in the set, either from a sibling or from a
            // row migrated earlier in this pass. It also fails when the new slug equals the row's
            // own current slug ignoring case.
            if (!versionSlugs.Add(fresh))
            {
                blocked.Add(migration);
                continue;
            }

            // Freeing the old slug lets a later row in this pass take it. When two rows want the
            // same new slug, the one earlier in the list migrates and the later one is blocked.
            versionSlugs.Remove(row.Slug);
            migrations.Add(migration);
        }

        return new SlugMigrationPlan(migrations, blocked);
    }

    internal sealed record SlugRow(long Id, long DocVersionId, string Text, string Slug);

    internal sealed record SlugMigration(long Id, long DocVersionId, string OldSlug, string NewSlug);

    internal sealed record SlugMigrationPlan(
        IReadOnlyList<SlugMigration> Migrations,
        IReadOnlyList<SlugMigration> Blocked);
}
