namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Record equality compares all six values; a target is either a page or a spec snapshot, and
/// the id, snapshot and endpoint fields default to null when omitted.
/// </summary>
internal sealed record PortalPageTarget(
    long DocumentationId,
    long OrganizationId,
    long? DocPageId = null,
    long? ApiSpecSnapshotId = null,
    string? EndpointMethod = null,
    string? EndpointPath = null);
