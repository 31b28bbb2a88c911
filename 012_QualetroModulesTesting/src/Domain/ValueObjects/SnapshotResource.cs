namespace Qualetro.Modules.Testing.Domain.ValueObjects;

/// <summary>
/// Immutable snapshot of a resource for teardown/restore operations.
/// </summary>
public sealed record SnapshotResource
{
    /// <summary>
    /// Record equality compares every property, so two snapshots of the same resource with
    /// different order or method are distinct.
    /// </summary>
    public int Order { get; init; }
    public string ResourceType { get; init; } = default!;
    public string ResourceId { get; init; } = default!;
    /// <summary>
    /// Defaults to DELETE, so a snapshot built without a method tears the resource down at its URL.
    /// </summary>
    public string Method { get; init; } = "DELETE";
    public string Url { get; init; } = default!;
}
