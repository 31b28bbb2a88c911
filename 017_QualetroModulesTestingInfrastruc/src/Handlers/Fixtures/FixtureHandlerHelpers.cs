/*
 * Shared steps for the fixture handlers: resolving a project's internal id within an organization,
 * validating and normalizing raw fixture content against an optional linked schema, recording and
 * trimming version snapshots, and mapping fixture entities to list and detail DTOs. Write-side
 * callers are expected to check and normalize content first, then add a version and prune old
 * ones. The version methods only stage changes on the passed TestingDbContext, so the caller must
 * save them. Schema problems come back as warnings, while empty or oversized content and a missing
 * linked schema raise exceptions.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

/// <summary>
/// Hilfsmethoden fuer die Fixture-Handler.
/// </summary>
internal static class FixtureHandlerHelpers
{
    /// <summary>
    /// Not referenced by any method here.
    /// </summary>
    public const int MaxFixturesPerOwner = 50;
    /// <summary>
    /// Retention limit that PruneVersionsAsync uses when deciding how many old versions to drop.
    /// </summary>
    public const int MaxVersionsPerFixture = 50;

    public static async Task<long> ResolveProjectIdAsync(
        ProjectsDbContext projectsDb, long organizationId, Guid projectPublicId, CancellationToken cancellationToken)
    {
        // The id is cast to nullable so that no match yields null instead of 0. The filter also
        // excludes projects from other organizations and soft-deleted projects, which all surface
        // as the same not-found error.
        var projectId = await projectsDb.Projects.AsNoTracking()
            .Where(p => p.PublicId == projectPublicId && p.OrganizationId == organizationId && !p.IsDeleted)
            .Select(p => (long?)p.Id)
            .FirstOrDefaultAsync(cancellationToken);

        return projectId ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
    }

    /// <summary>
    /// Normalisiert Format-spezifischen Content in JSON und validiert optional gegen ein
    /// verknuepftes Schema. Liefert Validierungshinweise als Warnungen; lehnt leeren oder
    /// uebergrossen Content mit einer ValidationException ab.
    /// </summary>
    public static async Task<(string ContentJson, IReadOnlyList<FixtureValidationError> Warnings, long?
        LinkedSchemaId, string? LinkedSchemaJson, string? LinkedSchemaName)> PrepareContentAsync(
        IFixtureContentService contentService, IFixtureSchemaValidator schemaValidator, IApiDesignModule apiDesign,
        string contentRaw, FixtureFormat format, Guid? linkedSchemaPublicId, long? projectId,
        CancellationToken cancellationToken)
    {
        // Empty or whitespace-only content is rejected before any parsing or schema lookup takes
        // place.
        if (string.IsNullOrWhiteSpace(contentRaw))
        {
            throw new ValidationException("Fixture content must not be empty.", "FIXTURE_CONTENT_EMPTY");
        }

        // The limit is checked against string.Length, so it counts UTF-16 characters of the raw
        // input.
        if (contentRaw.Length > 1048576)
        {
            throw new ValidationException(
                $"Fixture content exceeds the maximum size of {1048576} bytes.",
                "FIXTURE_CONTENT_TOO_LARGE");
        }

        // Normalization runs before the schema step so that validation always sees JSON, whatever
        // the input format.
        var contentJson = contentService.NormalizeToJson(contentRaw, format);

        long? schemaId = null;
        string? schemaJson = null;
        string? schemaName = null;
        // Stays empty when no schema is linked, so callers always receive a non-null list.
        IReadOnlyList<FixtureValidationError> warnings = [];

        if (linkedSchemaPublicId is not null)
        {
            // A linked schema can only be resolved inside a known project. Without a projectId the
            // snapshot is treated as missing, and the request fails with the not-found error
            // below.
            var schema = projectId.HasValue
                ? await apiDesign.GetSchemaSnapshotInProjectAsync(linkedSchemaPublicId.Value, projectId.Value, cancellationToken)
                : null;

            if (schema is null)
            {
                throw new NotFoundException("Linked schema not found.", "FIXTURE_LINKED_SCHEMA_NOT_FOUND");
            }

            schemaId = schema.Id;
            schemaJson = schema.JsonSchema;
            schemaName = schema.Name;
            // Validation findings are returned as warnings and do not block saving; only the
            // missing schema case above throws.
            warnings = await schemaValidator.ValidateAsync(contentJson, schemaJson, cancellationToken);
        }

        return (contentJson, warnings, schemaId, schemaJson, schemaName);
    }

    /// <summary>Legt einen unveraenderlichen Versions-Snapshot des aktuellen Fixture-Stands an.</summary>
    public static void AddVersion(
        TestingDbContext db, Fixture fixture, long? createdBy)
    {
        // Copies the fixture's current number, format, raw and JSON content into a separate
        // FixtureVersion row, so the fixture must already hold its new state when this is called.
        var version = FixtureVersion.Create(
            fixture.Id, fixture.VersionNumber, fixture.Format, fixture.ContentRaw, fixture.ContentJson, createdBy);
        // Only stages the insert; nothing is written until the caller saves the context.
        db.FixtureVersions.Add(version);
    }

    /// <summary>Entfernt die aeltesten Versionen ueber der Aufbewahrungsgrenze.</summary>
    public static async Task PruneVersionsAsync(TestingDbContext db, long fixtureId, CancellationToken cancellationToken)
    {
        // Example: 53 stored versions give an excess of 3, so the three lowest VersionNumbers are
        // removed. The count is read from the database, so a version staged by AddVersion but not
        // yet saved is not included.
        var excess = await db.FixtureVersions.CountAsync(v => v.FixtureId == fixtureId, cancellationToken)
                     - MaxVersionsPerFixture;
        if (excess <= 0)
        {
            return;
        }

        var oldest = await db.FixtureVersions
            .Where(v => v.FixtureId == fixtureId)
            .OrderBy(v => v.VersionNumber)
            .Take(excess)
            .ToListAsync(cancellationToken);
        // Marks the rows for deletion only; the caller's SaveChanges performs the delete.
        db.FixtureVersions.RemoveRange(oldest);
    }

    /// <summary>
    /// The linked schema public id is optional and defaults to null, which is how list entries
    /// without a resolvable schema appear.
    /// </summary>
    public static FixtureDto ToListDto(Fixture f, IFixtureContentService contentService, Guid? linkedSchemaPublicId = null) =>
        new(f.PublicId, f.Name, f.Description, f.Format, f.VersionNumber, contentService.CountEntries(f.ContentJson),
            f.Tags, f.CreatedAt, f.ModifiedAt, HasArrayRoot(f.ContentJson), linkedSchemaPublicId);

    /// <summary>
    /// True, wenn das erste Nicht-Leerzeichen des Fixture-JSON ein Array einleitet.
    /// </summary>
    private static bool HasArrayRoot(string contentJson)
    {
        if (string.IsNullOrEmpty(contentJson))
        {
            return false;
        }

        // Skips leading whitespace and decides on the first other character. For example, "
        // \n[1,2]" yields true and "{...}" yields false. Content made only of whitespace falls
        // through to false.
        foreach (var c in contentJson)
        {
            if (char.IsWhiteSpace(c))
            {
                continue;
            }

            return c == '[';
        }

        return false;
    }

    /// <summary>
    /// Unlike the list DTO, this includes raw and JSON content, schema details and warnings.
    /// RowVersion is encoded as Base64 so the concurrency token can travel as text.
    /// </summary>
    public static FixtureDetailDto ToDetailDto(
        Fixture f, IFixtureContentService contentService, Guid? linkedSchemaPublicId, string? linkedSchemaName,
        IReadOnlyList<FixtureValidationError> warnings) =>
        new(f.PublicId, f.Name, f.Description, f.Format, f.ContentRaw, f.ContentJson, f.VersionNumber,
            contentService.CountEntries(f.ContentJson), f.Tags, linkedSchemaPublicId, linkedSchemaName,
            f.SchemaJson, f.CreatedAt, f.ModifiedAt, warnings, Convert.ToBase64String(f.RowVersion));
}
