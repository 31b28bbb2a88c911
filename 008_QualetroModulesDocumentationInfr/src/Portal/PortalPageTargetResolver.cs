/*
 * Turns a portal page id into a target naming the documentation, the organization, and either a
 * doc page, an API spec snapshot, or one endpoint inside a snapshot. ResolveAsync first treats the
 * whole id as a GUID and looks for a page, then a snapshot. Otherwise it expects a GUID, a dash
 * and a fragment, loads that snapshot's OpenAPI JSON, and tries FindEndpointBySlug before falling
 * back to MatchesTagSlug. Both JSON helpers walk the same paths-then-methods structure and report
 * no match on malformed JSON.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Shared.Text;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

internal static class PortalPageTargetResolver
{
    /// <summary>
    /// Length of a GUID in its hyphenated text form, which is also the index where the separating
    /// dash of a composite id must sit.
    /// </summary>
    private const int GuidLength = 36;

    /// <summary>
    /// Slug under which endpoints with no string tags can be addressed.
    /// </summary>
    private const string DefaultTagSlug = "default";

    /// <summary>
    /// Only keys of an OpenAPI path item that appear here count as operations; other keys, such as
    /// parameters, are skipped.
    /// </summary>
    private static readonly string[] HttpMethods = ["get", "post", "put", "delete", "patch", "head", "options", "trace"];

    internal static async Task<PortalPageTarget?> ResolveAsync(
        DocumentationDbContext dbContext,
        string pageId,
        CancellationToken ct)
    {
        // A bare GUID may be a doc page or a snapshot, and a page wins when both share the public
        // id.
        if (Guid.TryParse(pageId, out var publicId))
        {
            // IgnoreQueryFilters disables global filters, so soft deletion is checked by hand on
            // both the page and its version; the join supplies the documentation and organization
            // ids.
            var target = await dbContext.DocPages
                .IgnoreQueryFilters()
                .Where(p => p.PublicId == publicId && !p.IsDeleted)
                .Join(
                    dbContext.DocVersions.Where(v => !v.IsDeleted),
                    page => page.DocVersionId,
                    version => version.Id,
                    (page, version) => new
                    {
                        page.Id,
                        version.DocumentationId,
                        version.OrganizationId
                    })
                .FirstOrDefaultAsync(ct);

            if (target is not null)
            {
                return new PortalPageTarget(target.DocumentationId, target.OrganizationId, DocPageId: target.Id);
            }

            var snapshotTarget = await dbContext.ApiSpecSnapshots
                .IgnoreQueryFilters()
                .Where(s => s.PublicId == publicId && !s.IsDeleted)
                .Join(
                    dbContext.DocVersions.Where(v => !v.IsDeleted),
                    snapshot => snapshot.DocVersionId,
                    version => version.Id,
                    (snapshot, version) => new
                    {
                        snapshot.Id,
                        version.DocumentationId,
                        version.OrganizationId
                    })
                .FirstOrDefaultAsync(ct);

            return snapshotTarget is null
                ? null
                : new PortalPageTarget(snapshotTarget.DocumentationId, snapshotTarget.OrganizationId, ApiSpecSnapshotId: snapshotTarget.Id);
        }

        // The id must be longer than 37 characters so the fragment after the dash is non-empty; a
        // 40-character id with a dash at index 36 yields a 3-character fragment.
        if (pageId.Length <= GuidLength + 1 ||
            pageId[GuidLength] != '-' ||
            !Guid.TryParse(pageId.AsSpan(0, GuidLength), out var snapshotPublicId))
        {
            return null;
        }

        var endpointFragment = pageId[(GuidLength + 1)..];
        // Only snapshots that report at least one endpoint can back a composite id.
        var apiTarget = await dbContext.ApiSpecSnapshots
            .IgnoreQueryFilters()
            .Where(s => s.PublicId == snapshotPublicId && !s.IsDeleted && s.EndpointCount > 0)
            .Join(
                dbContext.DocVersions.Where(v => !v.IsDeleted),
                snapshot => snapshot.DocVersionId,
                version => version.Id,
                (snapshot, version) => new
                {
                    snapshot.Id,
                    snapshot.OpenApiSnapshot,
                    version.DocumentationId,
                    version.OrganizationId
                })
            .FirstOrDefaultAsync(ct);

        if (apiTarget is null)
        {
            return null;
        }

        // An exact endpoint slug takes priority over a tag slug.
        var match = FindEndpointBySlug(apiTarget.OpenApiSnapshot, endpointFragment);
        if (match is not null)
        {
            return new PortalPageTarget(
                apiTarget.DocumentationId,
                apiTarget.OrganizationId,
                ApiSpecSnapshotId: apiTarget.Id,
                EndpointMethod: match.Value.method,
                EndpointPath: match.Value.path);
        }

        // A tag match points at the snapshot as a whole, with no endpoint method or path.
        return MatchesTagSlug(apiTarget.OpenApiSnapshot, endpointFragment)
            ? new PortalPageTarget(apiTarget.DocumentationId, apiTarget.OrganizationId, ApiSpecSnapshotId: apiTarget.Id)
            : null;
    }

    /// <summary>
    /// Reports whether any operation in the spec has a tag whose slug equals the candidate, or
    /// equals the candidate with a trailing numeric suffix removed.
    /// </summary>
    internal static bool MatchesTagSlug(string openApiJson, string candidateSlug)
    {
        var baseSlug = candidateSlug;
        // The suffix is stripped only when a dash has text on both sides and everything after it
        // is digits: "pets-2" gives base "pets", while "pets-" and "pets-v2" stay unchanged.
        var dashIndex = candidateSlug.LastIndexOf('-');
        if (dashIndex > 0 && dashIndex < candidateSlug.Length - 1)
        {
            var suffix = candidateSlug.AsSpan(dashIndex + 1);
            // A negative result means no character outside '0' to '9' was found, so the suffix is
            // all digits.
            if (suffix.IndexOfAnyExceptInRange('0', '9') < 0)
            {
                baseSlug = candidateSlug[..dashIndex];
            }
        }

        try
        {
            using var document = JsonDocument.Parse(openApiJson);
            var root = document.RootElement;

            if (!root.TryGetProperty("paths", out var paths) || paths.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var pathProperty in paths.EnumerateObject())
            {
                var pathItem = pathProperty.Value;
                if (pathItem.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                foreach (var methodProperty in pathItem.EnumerateObject())
                {
                    // Method keys are lowercased first, so "GET" and "get" are both accepted.
                    if (!HttpMethods.Contains(methodProperty.Name.ToLowerInvariant()))
                    {
                        continue;
                    }

                    var operation = methodProperty.Value;
                    if (operation.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var hasTags = false;
                    if (operation.TryGetProperty("tags", out var tags) && tags.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var tag in tags.EnumerateArray())
                        {
                            if (tag.ValueKind != JsonValueKind.String)
                            {
                                continue;
                            }

                            // Only string entries set the flag, so an operation whose tags array
                            // holds no strings is treated as untagged.
                            hasTags = true;
                            var slug = SlugGenerator.Generate(tag.GetString(), "item");
                            if (slug == candidateSlug || slug == baseSlug)
                            {
                                return true;
                            }
                        }
                    }

                    // Endpoints without tags are addressable under the default tag slug.
                    if (!hasTags &&
                        (candidateSlug == DefaultTagSlug ||
                         baseSlug == DefaultTagSlug))
                    {
                        return true;
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Unparseable JSON counts as no match rather than an error.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Returns the first operation, in JSON property order, whose generated endpoint slug equals
    /// the given slug ordinally, or null when none matches or the JSON does not parse.
    /// </summary>
    internal static (string method, string path)? FindEndpointBySlug(string openApiJson, string endpointSlug)
    {
        try
        {
            using var document = JsonDocument.Parse(openApiJson);
            var root = document.RootElement;

            if (!root.TryGetProperty("paths", out var paths) || paths.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            foreach (var pathProperty in paths.EnumerateObject())
            {
                var pathItem = pathProperty.Value;
                if (pathItem.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                foreach (var methodProperty in pathItem.EnumerateObject())
                {
                    var method = methodProperty.Name.ToLowerInvariant();
                    if (!HttpMethods.Contains(method))
                    {
                        continue;
                    }

                    // The slug is built from the lowercased method and the raw path key, so it
                    // does not depend on how the spec cases the method.
                    var slug = ApiReferenceRenderer.GenerateEndpointSlug(method, pathProperty.Name);
                    if (string.Equals(slug, endpointSlug, StringComparison.Ordinal))
                    {
                        // The method comes back uppercased, for example "get" becomes "GET", and
                        // the path is returned exactly as its JSON key.
                        return (method.ToUpperInvariant(), pathProperty.Name);
                    }
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON is reported the same way as a missing endpoint.
            return null;
        }

        return null;
    }
}
