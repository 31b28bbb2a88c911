using System.Text.Json;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

/// <summary>
/// Frozen copy of one or more API Publisher specs at a specific VERSION NUMBER.
/// Once a doc version is BETA, all API spec references are locked to these snapshots.
///
/// <para>
/// Key design decisions:
/// </para>
/// <list type="bullet">
/// <item><b>Stores the full OpenAPI JSON at snapshot time</b> — so the doc portal
/// can render API reference pages without cross-module reads back to the API Publisher.
/// If the source spec is later changed (even unpublished), the doc portal is unaffected.</item>
/// <item><b>Keyed by VERSION NUMBER, not PublicId</b> — API spec PublicIds are internal.
/// User-facing identifier is always the version number string (e.g. "v0.0.3").</item>
/// <item><b>Pre-parsed endpoint count stored separately</b> — avoids re-parsing JSON on every
/// doc portal page load. Written at snapshot time.</item>
/// </list>
/// </summary>
public class ApiSpecSnapshot : AuditableEntity, ISoftDeletable, ITenantEntity
{
    // ── Tenant + version isolation ──────────────────────────────────────────
    /// <summary>
    /// The organization that owns this record.
    /// Set at creation, never updated. Used by the tenant query filter.
    /// </summary>
    public long OrganizationId { get; private set; }

    /// <summary>
    /// Id of the DOCUMENTATION VERSION this snapshot belongs to.
    /// Snapshots are scoped per doc version so two versions can pin to different API versions.
    /// </summary>
    public long DocVersionId { get; private set; }

    // ── Source spec reference (informational — snapshot is self-contained) ──
    public long SourceSpecId     { get; private set; }  // ApiSpecDocument.Id in API Publisher module
    /// <summary>
    /// Auto-sync staleness is judged by this id, not by the version-number string, so two versions
    /// with the same number still differ here.
    /// </summary>
    public long SourceVersionId  { get; private set; }  // ApiSpecVersion.Id at snapshot time
    /// <summary>
    /// This is the user-facing key for matching a snapshot to a spec version; the public id of the
    /// spec is not used for that.
    /// </summary>
    public string SourceVersionNumber { get; private set; } = null!; // e.g. "v0.0.3"

    // ── Frozen content ──────────────────────────────────────────────────────
    /// <summary>Display name of the spec (e.g. "User API")</summary>
    public string      SpecName        { get; private set; } = null!;

    /// <summary>
    /// Full OpenAPI JSON at the time of snapshot or upgrade.
    /// Content is identical for the same <see cref="SourceVersionId"/>.
    /// This field is rewritten on upgrade.
    /// </summary>
    public string      OpenApiSnapshot { get; private set; } = null!;

    /// <summary>
    /// Whether the live "Try it" playground is enabled for endpoints in this snapshot.
    /// Default false (opt-in). When true, the portal renders a Playground variant
    /// of <c>EndpointShell</c> for every endpoint instead of the Lite shell.
    /// Carried into each <c>apiSpecSnapshotInfo</c> meta tag at publish time and
    /// inlined onto each rendered <c>EndpointData.playgroundEnabled</c>.
    /// </summary>
    public bool PlaygroundEnabled { get; private set; }

    /// <summary>Number of endpoints in this snapshot — cached for performance</summary>
    public int         EndpointCount   { get; private set; }

    /// <summary>
    /// Editorial narrative per endpoint, keyed by PathItemId ("GET:/users/{userId}").
    /// Stored outside <see cref="OpenApiSnapshot"/> so callers can change Markdown without
    /// bumping <see cref="SourceVersionId"/>.
    ///
    /// <para>Stored as JSON: <c>{ "&lt;pathItemId&gt;": "&lt;markdown&gt;" }</c>.
    /// Null = no overrides (default). Empty/whitespace is stored as null (clears).</para>
    /// </summary>
    public string?     EndpointAnnotations { get; private set; }

    /// <summary>
    /// Editorial sort order for endpoints within the snapshot, stored as JSON array
    /// of PathItemIds: <c>["GET:/users/{userId}", "POST:/users", ...]</c>.
    /// Null = no custom order (default — endpoints rendered in OpenAPI source order).
    /// Endpoints not listed in this array render after the listed ones in source order.
    /// </summary>
    public string?     EndpointSortOrders { get; private set; }

    /// <summary>
    /// Custom sort order for API tag sections in the rendered endpoint page,
    /// stored as a JSON array of tag names: <c>["Product","Assets","Users"]</c>.
    /// Null = source order (the order tags appear in <c>openApiDoc.tags</c>).
    /// Used by the API Explorer's "Custom" sort mode to let editors pin the
    /// section order without rewriting the source OpenAPI spec.
    /// </summary>
    public string?     TagSortOrders { get; private set; }

    /// <summary>
    /// Folder-level descriptions, editorial overlay over RSC tree folder entries.
    /// Stored as JSON object: { "folderPath": "description text" }
    /// e.g. {"products": "Product management APIs"}
    /// Used by the API Explorer to show context when a scoped tag folder is selected.
    /// Null = no descriptions set.
    /// </summary>
    public string? FolderDescriptions { get; private set; }

    /// <summary>
    /// Whether this snapshot should track its source <see cref="ApiSpecVersion"/> automatically.
    ///
    /// <para>
    /// When <c>true</c>: <see cref="ApiSpecCreateHelper.UpdateApiSpec"/> auto-syncs the snapshot
    /// to the latest API version content whenever it detects that
    /// <see cref="OpenApiSnapshot"/> + <see cref="SourceVersionId"/> are stale relative to the
    /// most recent <see cref="ApiSpecVersion"/> with the same name. Auto-sync chains across
    /// versions: updating spec to v3 lifts snapshot A and snapshot B from v2 to v3.
    /// </para>
    ///
    /// <para>
    /// When <c>false</c>: snapshot is locked to whatever spec content it last synced to —
    /// JSON, sort overlay, and annotations all frozen. Once any included snapshot is
    /// unlocked, <see cref="BetaSaveHelper.DoBetaSaveAsync"/> flips the parent doc back to
    /// DRAFT so drift can be reconciled before BETA.
    /// </para>
    ///
    /// <para>
    /// Mostly an API-Publisher-module-level feature; portals look only at the snapshot itself.
    /// Default <c>false</c>.
    /// </para>
    /// </summary>
    public bool        AutoSyncEnabled { get; private set; }

    // ── Soft-delete ─────────────────────────────────────────────────────────
    /// <summary>
    /// True if this record has been soft-deleted. The EF Core global query filter
    /// automatically excludes records where <c>IsDeleted = true</c>.
    /// Use <see cref="Delete"/> to soft-delete an entity.
    /// </summary>
    public bool IsDeleted    { get; private set; }

    /// <summary>
    /// UTC timestamp of when this record was soft-deleted.
    /// Null if the record is still active.
    /// </summary>
    public DateTime? DeletedAt  { get; private set; }

    /// <summary>
    /// AccountId of the user who soft-deleted this record.
    /// Null if the record is still active or the deleting user is unknown.
    /// </summary>
    public long? DeletedBy   { get; private set; }

    /// <summary>
    /// EF Core needs this parameterless constructor for materialization; code should create
    /// snapshots through Create so the endpoint count is filled.
    /// </summary>
    private ApiSpecSnapshot() { } // EF Core

    // ── Factory ─────────────────────────────────────────────────────────────
    public static ApiSpecSnapshot Create(
        long docVersionId,
        long sourceSpecId,
        long sourceVersionId,
        string sourceVersionNumber,
        string specName,
        string openApiSnapshot,
        bool playgroundEnabled = false)
    {
        // Blank strings are rejected, so a snapshot always has a version label, a name and JSON
        // content, even if that JSON later fails to parse.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceVersionNumber);
        ArgumentException.ThrowIfNullOrWhiteSpace(specName);
        ArgumentException.ThrowIfNullOrWhiteSpace(openApiSnapshot);

        // OrganizationId is not set here, so it stays zero until something outside this factory
        // assigns it.
        return new ApiSpecSnapshot
        {
            DocVersionId       = docVersionId,
            SourceSpecId       = sourceSpecId,
            SourceVersionId    = sourceVersionId,
            SourceVersionNumber = sourceVersionNumber,
            SpecName           = specName,
            OpenApiSnapshot    = openApiSnapshot,
            PlaygroundEnabled  = playgroundEnabled,
            EndpointCount      = CountEndpointsFromJson(openApiSnapshot),
        };
    }

    /// <summary>
    /// Refresh this snapshot's content from the latest API spec version. Used when:
    /// (a) DOC version is re-selected on debug page, or
    /// (b) <see cref="AutoSyncEnabled"/> is true and a new API version is published.
    /// Endpoint annotations and sort orders are left untouched.
    /// </summary>
    public void UpdateSnapshot(
        long sourceVersionId,
        string sourceVersionNumber,
        string openApiSnapshot)
    {
        // The spec name, annotations, sort orders, folder descriptions, playground and auto-sync
        // flags are left alone; only the source content changes.
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceVersionNumber);
        ArgumentException.ThrowIfNullOrWhiteSpace(openApiSnapshot);

        // These four assignments move together, so the cached count always matches the stored
        // JSON.
        SourceVersionId     = sourceVersionId;
        SourceVersionNumber = sourceVersionNumber;
        OpenApiSnapshot     = openApiSnapshot;
        EndpointCount       = CountEndpointsFromJson(openApiSnapshot);
        // Annotations stay — the API Explorer's auto-prune pass cleans up annotations whose
        // endpoints no longer exist on the next read. Path-item ids unchanged for unchanged
        // endpoints, so most narratives survive intact.
    }

    /// <summary>Toggle whether the live "Try it" playground is enabled for this snapshot.</summary>
    public void SetPlaygroundEnabled(bool enabled)
    {
        // This only flips the flag; portals pick up the change when the meta tags are next
        // published.
        PlaygroundEnabled = enabled;
    }

    /// <summary>
    /// Set or clear the editorial annotation for a single endpoint. Annotations live outside
    /// the imported OpenAPI content so they survive snapshot upgrades.
    /// Passing null/empty/whitespace clears the annotation.
    /// </summary>
    public void SetEndpointAnnotation(string endpointId, string? content)
    {
        // Keys are stored as given and compared case-sensitively, so "get:/users" and "GET:/users"
        // are separate entries.
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);

        // Stored JSON that deserializes to null falls back to an empty map; malformed JSON throws
        // JsonException and nothing is changed.
        var dict = string.IsNullOrWhiteSpace(EndpointAnnotations)
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(EndpointAnnotations) ?? new();

        // Removing a missing key is a no-op, so clearing an endpoint that has no annotation is
        // harmless.
        if (string.IsNullOrWhiteSpace(content))
            dict.Remove(endpointId);
        else
            dict[endpointId] = content;

        // Removing the last entry writes null instead of "{}", so "no overrides" has exactly one
        // stored form.
        EndpointAnnotations = dict.Count > 0 ? JsonSerializer.Serialize(dict) : null;
    }

    /// <summary>
    /// Set folder-level description, editorial overlay over RSC tree entries.
    /// Shown in the API Explorer content column when a scoped tag folder is selected.
    /// </summary>
    public void SetFolderDescription(string folderPath, string? content)
    {
        // Folder paths are matched case-sensitively and exactly as passed, with no trimming.
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);
        // This uses the same read-modify-write pattern as annotations, and malformed stored JSON
        // throws before any change is made.
        var dict = string.IsNullOrWhiteSpace(FolderDescriptions)
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(FolderDescriptions) ?? new();
        // Null, empty or whitespace content removes the entry instead of storing a blank
        // description.
        if (string.IsNullOrWhiteSpace(content))
            dict.Remove(folderPath);
        else
            dict[folderPath] = content;
        // An empty map is stored as null, keeping "no descriptions" distinct from any non-null
        // JSON.
        FolderDescriptions = dict.Count > 0 ? JsonSerializer.Serialize(dict) : null;
    }

    /// <summary>
    /// Save the editorial endpoint sort order (array of PathItemIds). Endpoints listed here
    /// render first in the order given; remaining endpoints (added since the order was saved)
    /// render after, in OpenAPI source order.
    /// Passing an empty list clears the override.
    /// </summary>
    public void SetEndpointSortOrders(IReadOnlyList<string> orderedEndpointIds)
    {
        // The list is stored verbatim, so duplicates or ids of deleted endpoints are kept;
        // renderers must tolerate them. A null list throws when Count is read.
        EndpointSortOrders = orderedEndpointIds.Count > 0
            ? JsonSerializer.Serialize(orderedEndpointIds)
            : null;
    }

    /// <summary>
    /// Persist the editorial tag-section sort order — a list of OpenAPI tag names
    /// in the order the rendered endpoint page should display them.
    /// Pass an empty list to clear the override (page reverts to source order).
    /// </summary>
    public void SetTagSortOrders(IReadOnlyList<string> orderedTagNames)
    {
        // An empty list becomes null, meaning source order, and a one-element list still counts as
        // a custom order.
        TagSortOrders = orderedTagNames.Count > 0
            ? JsonSerializer.Serialize(orderedTagNames)
            : null;
    }

    /// <summary>
    /// Turn auto-sync on or off. Toggling also bumps the doc parent's
    /// <c>UpdatedDate</c> (via the command) so the dynamic snapshot key
    /// changes and portals rebuild subsequently.
    ///
    /// <para>
    /// Turning auto-sync off while the doc was BETA flips it back to DRAFT,
    /// requiring a save+BETA cycle to re-publish — the caller (use case) is
    /// responsible for orchestrating the parent state change.
    /// </para>
    /// </summary>
    public void SetAutoSyncEnabled(bool enabled)
    {
        // This sets only the flag; the BETA-to-DRAFT transition and the parent timestamp bump must
        // be done by the caller.
        AutoSyncEnabled = enabled;
    }

    // ── Soft-delete ─────────────────────────────────────────────────────────

    /// <summary>
    /// Soft-delete this record. The EF Core global query filter excludes it from
    /// all queries automatically. The record stays in the DB for audit purposes.
    /// </summary>
    /// <param name="deletedBy">AccountId of the user performing the deletion.</param>
    public void Delete(long? deletedBy = null)
    {
        // Calling Delete again overwrites DeletedAt and DeletedBy with the latest call's values.
        IsDeleted = true;
        // The timestamp is UTC, consistent with the DeletedAt contract.
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    // ── Private JSON parser — no SERVICES dependency ─────────────────────────
    private static int CountEndpointsFromJson(string openApiJson)
    {
        // This guard is defensive only, because both callers have already rejected blank JSON.
        if (string.IsNullOrWhiteSpace(openApiJson)) return 0;
        try
        {
            // Invalid JSON is caught below, so the count becomes 0 instead of blocking the
            // snapshot save.
            using var doc = JsonDocument.Parse(openApiJson);
            // A spec without "paths" counts 0. The property name is matched case-sensitively.
            if (!doc.RootElement.TryGetProperty("paths", out var paths)) return 0;

            var count = 0;
            // EnumerateObject throws if "paths" is not an object; the catch turns that into 0. For
            // example, "/users" with get and post plus "/users/{id}" with get gives 3.
            foreach (var pathItem in paths.EnumerateObject())
            {
                // Path-item keys such as "parameters", "summary" or "$ref" are skipped because
                // only HTTP method names are counted.
                foreach (var method in pathItem.Value.EnumerateObject())
                {
                    // Matching is case-sensitive, so "GET" is not counted, since OpenAPI method
                    // keys are lowercase.
                    if (s_httpMethods.Contains(method.Name)) count++;
                }
            }
            return count;
        }
        catch { return 0; }
    }

    /// <summary>
    /// These are the eight operation keys a path item can hold.
    /// </summary>
    private static readonly HashSet<string> s_httpMethods =
        new(["get", "post", "put", "patch", "delete", "head", "options", "trace"]);
}
