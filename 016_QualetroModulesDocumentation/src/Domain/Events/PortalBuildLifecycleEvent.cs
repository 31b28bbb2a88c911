using Qualetro.Shared.Events;

namespace Qualetro.Modules.Documentation.Domain.Events;

/// <summary>
/// Typed lifecycle event for portal build state transitions. Successful
/// builds (<c>portal.build.completed</c>) record page count, file size, and
/// version label; failed builds (<c>portal.build.failed</c>) record the
/// error message. Streams under the Portal source filter at
/// <c>/app/docs/{DocumentationPublicId}/builds</c>.
///
/// <para>
/// Organization, project, actor and related-entity fields are base-class
/// properties on <see cref="LifecycleEvent"/>. Required base fields enforced
/// on construction: <c>OrganizationId</c>, <c>ActorUserId</c>.
/// </para>
/// </summary>
public record PortalBuildLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// Dotted noun.verb event-type string. Two first values:
    /// <c>"portal.build.completed"</c> and <c>"portal.build.failed"</c>.
    /// </summary>
    private readonly string? _lifecycleEventType;
    /// <summary>
    /// The type string is fixed at construction and has no init setter, so a with-expression copy
    /// keeps the same event type.
    /// </summary>
    public override string LifecycleEventType { get => _lifecycleEventType!; }

    /// <summary>
    /// PublicId of the affected build, also used as the stream-membership
    /// id and a duplicated property for cross-event correlation queries.
    /// </summary>
    public Guid PortalBuildPublicId { get; init; }

    /// <summary>
    /// PublicId of the parent documentation, denormalised onto the event
    /// row so the UI can display it without an extra query.
    /// </summary>
    public Guid DocumentationPublicId { get; init; }

    /// <summary>
    /// PublicId of the documentation version that was built.
    /// </summary>
    public Guid DocVersionPublicId { get; init; }

    /// <summary>
    /// Human-readable version label (e.g. "v1.0"), denormalised so the
    /// activity feed can render a badge without joining ApiSpecVersion.
    /// </summary>
    public string? DocVersionLabel { get; init; }

    /// <summary>
    /// Number of pages in the completed build. Zero on failure events.
    /// </summary>
    public int PageCount { get; init; }

    /// <summary>
    /// Uncompressed size in bytes of the completed build's HTML content.
    /// Zero on failure events.
    /// </summary>
    public long FileSizeBytes { get; init; }

    /// <summary>
    /// Wall-clock duration of the build in milliseconds.
    /// </summary>
    public long DurationMs { get; init; }

    /// <summary>
    /// Human-readable error message on a failed build. Null on completed
    /// builds.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Construct a build lifecycle event with the given event type.
    /// </summary>
    public PortalBuildLifecycleEvent(string lifecycleEventType)
    {
        // The value is stored as given; the factories below are the only places that pin it to a
        // known string.
        _lifecycleEventType = lifecycleEventType;
    }

    /// <summary>
    /// Factory for emitting a "portal.build.completed" lifecycle event.
    /// </summary>
    public static PortalBuildLifecycleEvent BuildCompleted(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid portalBuildPublicId,
        Guid documentationPublicId,
        Guid docVersionPublicId,
        string docVersionLabel,
        int pageCount,
        long fileSizeBytes,
        long durationMs) =>
        new("portal.build.completed")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = portalBuildPublicId,
            RelatedEntityType = "PortalBuild",
            PortalBuildPublicId = portalBuildPublicId,
            DocumentationPublicId = documentationPublicId,
            DocVersionPublicId = docVersionPublicId,
            DocVersionLabel = docVersionLabel,
            PageCount = pageCount,
            FileSizeBytes = fileSizeBytes,
            DurationMs = durationMs,
        };

    /// <summary>
    /// Factory for emitting a "portal.build.failed" lifecycle event.
    /// </summary>
    public static PortalBuildLifecycleEvent BuildFailed(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid portalBuildPublicId,
        Guid documentationPublicId,
        Guid docVersionPublicId,
        string docVersionLabel,
        string errorMessage,
        long durationMs) =>
        new("portal.build.failed")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = portalBuildPublicId,
            RelatedEntityType = "PortalBuild",
            PortalBuildPublicId = portalBuildPublicId,
            DocumentationPublicId = documentationPublicId,
            DocVersionPublicId = docVersionPublicId,
            DocVersionLabel = docVersionLabel,
            ErrorMessage = errorMessage,
            DurationMs = durationMs,
        };
}
