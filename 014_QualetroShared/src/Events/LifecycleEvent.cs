using System.Diagnostics.CodeAnalysis;

namespace Qualetro.Shared.Events;

/// <summary>
/// Base class for persisted lifecycle events (webhook-style notifications stored in DynamoDB).
/// Extends IntegrationEvent with organization/project/user context and an event type
/// that maps 1:1 with webhook subscription types.
/// </summary>
public abstract record LifecycleEvent : IntegrationEvent
{
    /// <summary>
    /// Copies the context fields for derived "with" copies; LifecycleEventType is abstract, so each
    /// subclass supplies its own value.
    /// </summary>
    [SetsRequiredMembers]
    protected LifecycleEvent(LifecycleEvent original) : base(original)
    {
        OrganizationId = original.OrganizationId;
        ProjectId = original.ProjectId;
        ActorUserId = original.ActorUserId;
        ActorUserName = original.ActorUserName;
        RelatedEntityId = original.RelatedEntityId;
        RelatedEntityType = original.RelatedEntityType;
    }

    /// <summary>
    /// Protected so only concrete lifecycle events can be created.
    /// </summary>
    protected LifecycleEvent() { }

    /// <summary>Lifecycle event type string, e.g. "spec.published", "version.created".</summary>
    public abstract string LifecycleEventType { get; }

    public required long OrganizationId { get; init; }
    /// <summary>
    /// Null for events not scoped to a single project.
    /// </summary>
    public long? ProjectId { get; init; }
    public required long ActorUserId { get; init; }
    public required string ActorUserName { get; init; }
    /// <summary>
    /// Optional pointer to the entity the event concerns; RelatedEntityType names its kind and both
    /// are expected together.
    /// </summary>
    public Guid? RelatedEntityId { get; init; }
    public string? RelatedEntityType { get; init; }
}
