using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Domain.Entities;

namespace Qualetro.Modules.Documentation.Infrastructure.Services;

/// <summary>
/// Captures rich revision snapshots for
/// <see cref="DocPage"/>. Called from the content-save path
/// before the new markdown overwrites the page row, so the
/// snapshot holds the previous value (rather than the
/// upcoming one).
/// </summary>
public static class DocPageRevisionService
{
    /// <summary>
    /// When a save arrives within this window from the same
    /// user, no new snapshot is taken. Keeps History clean for
    /// the typical "fix a typo, save, fix another, save"
    /// editing pattern.
    /// </summary>
    public const int CoalescingWindowMinutes = 10;

    /// <summary>
    /// Maximum number of revisions retained per page. Older
    /// entries beyond this count are deleted on every save.
    /// </summary>
    public const int MaxRevisionsPerPage = 50;

    /// <summary>
    /// Must run before the page row takes the new markdown; the snapshot copies the page as it
    /// stands at call time.
    /// </summary>
    public static async Task SnapshotAsync(
        DocumentationDbContext dbContext,
        DocPage page,
        long userId,
        bool coalesce,
        CancellationToken cancellationToken)
    {
        // With coalesce off, every call snapshots, whatever the timing or user.
        if (coalesce)
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-CoalescingWindowMinutes);
            var lastRevision = await dbContext.DocPageRevisions
                .Where(r => r.DocPageId == page.Id)
                .OrderByDescending(r => r.CreatedAt)
                .Select(r => new { r.CreatedBy, r.CreatedAt })
                .FirstOrDefaultAsync(cancellationToken);

            // Skips only when the newest revision belongs to the same user and is under 10 minutes
            // old; a different user's edit always starts a new snapshot.
            if (lastRevision is not null &&
                lastRevision.CreatedBy == userId &&
                lastRevision.CreatedAt >= cutoff)
            {
                return;
            }
        }

        var snapshot = DocPageRevision.Create(page);
        snapshot.SetCreated(userId);
        dbContext.DocPageRevisions.Add(snapshot);

        // The query reads only saved rows, so the snapshot just added is not counted. Skipping 49
        // keeps the 49 newest saved revisions, and with the new one that makes 50. For example, 50
        // saved plus 1 new removes the oldest saved revision.
        var excess = await dbContext.DocPageRevisions
            .Where(r => r.DocPageId == page.Id)
            .OrderByDescending(r => r.CreatedAt)
            .Skip(MaxRevisionsPerPage - 1)
            .ToListAsync(cancellationToken);

        // Removals and the new snapshot are only tracked here; they persist when the caller saves.
        if (excess.Count > 0)
        {
            dbContext.DocPageRevisions.RemoveRange(excess);
        }
    }
}
