using Qualetro.Shared.Events;

namespace Qualetro.Modules.MockServer.Domain.Events;

/// <summary>
/// Lifecycle event for a mock server: <c>mock_server.enabled</c> when it is created,
/// <c>mock_server.disabled</c> when it is deleted and <c>mock_server.config_changed</c> when it
/// or one of its rules changes. Organization, project and actor are base-class fields.
/// </summary>
public record MockServerLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// Set only through the constructor; the factories pass the LifecycleEventTypes constants.
    /// </summary>
    public override string LifecycleEventType { get; }

    public MockServerLifecycleEvent(string lifecycleEventType) => LifecycleEventType = lifecycleEventType;

    /// <summary>
    /// Duplicates RelatedEntityId, typed as the server's public id.
    /// </summary>
    public Guid MockServerPublicId { get; init; }

    /// <summary>
    /// Null when the server has no name.
    /// </summary>
    public string? MockServerName { get; init; }

    public static MockServerLifecycleEvent Enabled(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid mockServerPublicId,
        string? mockServerName) =>
        Build(LifecycleEventTypes.MockServerEnabled, organizationId, projectId, actorUserId, actorUserName, mockServerPublicId, mockServerName);

    public static MockServerLifecycleEvent Disabled(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid mockServerPublicId,
        string? mockServerName) =>
        Build(LifecycleEventTypes.MockServerDisabled, organizationId, projectId, actorUserId, actorUserName, mockServerPublicId, mockServerName);

    public static MockServerLifecycleEvent ConfigChanged(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid mockServerPublicId,
        string? mockServerName) =>
        Build(LifecycleEventTypes.MockServerConfigChanged, organizationId, projectId, actorUserId, actorUserName, mockServerPublicId, mockServerName);

    private static MockServerLifecycleEvent Build(
        string lifecycleEventType,
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid mockServerPublicId,
        string? mockServerName) => new(lifecycleEventType)
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = mockServerPublicId,
            RelatedEntityType = nameof(Entities.MockServer),
            MockServerPublicId = mockServerPublicId,
            MockServerName = mockServerName,
        };
}
