using System.Buffers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Builds a per-project fixture cache from the project's own fixtures, then from imported
/// collection fixtures, parsing each kept body into a JsonNode tree.
/// </summary>
public sealed class FixtureResolverService : IFixtureResolverService
{
    private readonly TestingDbContext _dbContext;

    public FixtureResolverService(TestingDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// EF returns <c>ContentJson</c> as <c>string</c>. Parse each fixture body once at load time and
    /// store the tree on <see cref="FixtureCache"/>. Malformed rows are skipped defensively.
    /// </summary>
    public async Task<FixtureCache> LoadFixturesAsync(
        long projectId,
        FixtureScope scope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);

        var cache = new FixtureCache();

        // Read-only load, so change tracking is turned off.
        var projectRows = await _dbContext.Fixtures
            .AsNoTracking()
            .Where(f => !f.IsDeleted && f.OwnerType == FixtureOwnerType.Project && f.OwnerId == projectId)
            .Select(f => new FixtureRow(f.Name, f.ContentJson))
            .ToListAsync(cancellationToken);

        foreach (var row in projectRows)
        {
            if (!scope.Allows(row.Name))
            {
                continue;
            }

            // Disallowed names are filtered before parsing, so their bodies are never parsed.
            var root = ParseSafe(row.ContentJson);
            if (root is not null)
            {
                cache.Set(row.Name, root);
            }
        }

        // Load the collection fixtures imported into the project
        var importRows = await _dbContext.ProjectFixtureImports
            .AsNoTracking()
            .Join(_dbContext.Fixtures.AsNoTracking(),
                  import => import.FixtureId,
                  fixture => fixture.Id,
                  (import, fixture) => new { import, fixture })
            .Where(x => x.import.ProjectId == projectId && !x.fixture.IsDeleted && x.fixture.OwnerType == FixtureOwnerType.Organization)
            .Select(x => new ImportedFixtureRow(x.import.Alias, x.fixture.Name, x.fixture.ContentJson))
            .ToListAsync(cancellationToken);

        // Imports run after project rows, so a project fixture always shadows an import with the
        // same effective name. Among imports, the first one in query order wins.
        foreach (var row in importRows)
        {
            // Prefer alias (when present). Namespace the fixture by alias and still respect the scope.
            var effective = string.IsNullOrWhiteSpace(row.Alias) ? row.OriginalName : row.Alias;
            // Scope is checked against the alias when one is set, not the collection's original
            // name.
            if (!scope.Allows(effective))
            {
                continue;
            }

            // If a root was already loaded for the effective name, skip to preserve first-wins semantics
            if (cache.GetRoot(effective) is not null)
            {
                continue;
            }

            // Parsing only after the scope and first-wins checks avoids parsing bodies that would
            // be discarded.
            var root = ParseSafe(row.ContentJson);
            if (root is not null)
            {
                cache.Set(effective, root);
            }
        }

        return cache;
    }

    private sealed record FixtureRow(string Name, string ContentJson);

    private sealed record ImportedFixtureRow(string Alias, string OriginalName, string ContentJson);

    private static JsonNode? ParseSafe(string contentJson)
    {
        try
        {
            // A body of the literal null also yields null and is skipped like malformed JSON.
            return JsonNode.Parse(contentJson);
        }
        catch (JsonException)
        {
            // Do not fail test execution on corrupt persisted JSON.
            return null;
        }
    }
}
