using Qualetro.Shared.Events;

namespace Qualetro.Modules.Documentation.Domain.Events;

/// <summary>
/// Typed lifecycle event for documentation-generation activity: OpenAPI
/// snapshot auto-sync applied during <c>UpdateApiSpec</c>. Streams under
/// the API Spec source filter at
/// <c>/app/projects/{ProjectId}/api-documentation</c>.
///
/// <para>
/// All fields except <see cref="LifecycleEventType"/>, <see cref="SpecName"/>,
/// <see cref="OldVersionNumber"/>, <see cref="NewVersionNumber"/> and
/// <see cref="SnapshotPublicId"/> are base-class properties on
/// <see cref="LifecycleEvent"/>. Required base
/// fields enforced on construction: <c>OrganizationId</c>,
/// <c>ActorUserId</c>.
/// </para>
/// </summary>
public record DocumentationLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// Dotted noun.verb event-type string. First value:
    /// <c>"snapshot.auto_synced"</c>.
    /// </summary>
    private readonly string? _lifecycleEventType;
    /// <summary>
    /// The null-forgiving read holds because the only constructor assigns the field; a null passed
    /// there comes back out as null.
    /// </summary>
    public override string LifecycleEventType { get => _lifecycleEventType!; }

    /// <summary>
    /// Name of the OpenAPI spec whose saved snapshot got auto-synced
    /// to the linked version's latest content.
    /// </summary>
    public string? SpecName { get; init; }

    /// <summary>
    /// The version the snapshot was previously linked to before
    /// this UpdateApiSpec call. Useful for "Upgrade to v-latest"
    /// audit-trail rendering on the activity page.
    /// </summary>
    public string? OldVersionNumber { get; init; }

    /// <summary>
    /// The version the snapshot is now linked to.
    /// </summary>
    public string? NewVersionNumber { get; init; }

    /// <summary>
    /// PublicId of the affected snapshot, denormalised onto the
    /// event row as both the stream-membership id and a duplicate
    /// for cross-event correlation queries.
    /// </summary>
    public Guid? SnapshotPublicId { get; init; }

    /// <summary>
    /// Construct a documentation lifecycle event with the given event type.
    /// </summary>
    public DocumentationLifecycleEvent(string lifecycleEventType)
    {
        // No validation happens here, so the event-type string is stored exactly as given,
        // including empty or misspelled values.
        _lifecycleEventType = lifecycleEventType;
    }

    /// <summary>
    /// Factory for emitting a "snapshot.auto_synced" lifecycle event.
    /// Callers:
    /// <list type="bullet">
    ///   <item><c>ApiSpecCreateHelper.UpdateApiSpec</c> when the body's
    ///         <c>versionNumber</c> matches a snapshot&apos;s
    ///         <c>SourceVersionNumber</c> but the snapshot&apos;s live
    ///         <c>SourceVersionId</c> is older than the latest
    ///         <c>ApiSpecVersion</c> with that name.</item>
    /// </list>
    /// </summary>
    public static DocumentationLifecycleEvent SnapshotAutoSynced(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid snapshotPublicId,
        string specName,
        string oldVersionNumber,
        string newVersionNumber) =>
        new("snapshot.auto_synced")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            SnapshotPublicId = snapshotPublicId,
            SpecName = specName,
            OldVersionNumber = oldVersionNumber,
            NewVersionNumber = newVersionNumber,
            RelatedEntityId = snapshotPublicId,
            RelatedEntityType = "ApiSpecSnapshot",
        };
}
