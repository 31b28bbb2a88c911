/*
 * Describes an API spec snapshot in the tree, with its endpoint count, playground and auto-sync
 * flags, optional OpenAPI JSON and string-held endpoint, tag and folder settings, and whether a
 * newer published version exists.
 */
namespace Qualetro.Modules.Documentation.Application.Queries.GetDocTree;

public record DocTreeSpecSnapshotDto(
    Guid Id,
    string SpecName,
    string VersionNumber,
    int EndpointCount,
    bool PlaygroundEnabled,
    bool AutoSyncEnabled,
    string? OpenApiJson,
    Guid SourceSpecPublicId,
    bool HasNewerVersion,
    string LatestPublishedVersionNumber,
    string? EndpointAnnotations,
    string? EndpointSortOrders,
    string? TagSortOrders,
    string? FolderDescriptions = null);
