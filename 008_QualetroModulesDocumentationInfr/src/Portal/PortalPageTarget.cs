namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// Record equality compares all six values; endpoint fields default to null when omitted.
/// </summary>
internal sealed record PortalPageTarget(
    long DocumentationId,
    long OrganizationId,
    long? DocPageId,
    long? ApiSpecSnapshotId,
    string? EndpointMethod = null,
    string? EndpointPath = null);
