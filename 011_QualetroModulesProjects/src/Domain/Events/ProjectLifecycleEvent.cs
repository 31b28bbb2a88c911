using Qualetro.Shared.Events;

namespace Qualetro.Modules.Projects.Domain.Events;

/// <summary>
/// Lifecycle event for a project being created ("project.created") or archived
/// ("project.archived"). The project is named by its public id, name and slug; the internal
/// ProjectId is set only on archive, since a new project is announced by public id alone.
/// </summary>
public record ProjectLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// Fixed at construction, so a `with` copy keeps the same type string.
    /// </summary>
    public override string LifecycleEventType { get; }

    public Guid ProjectPublicId { get; init; }
    public string ProjectName { get; init; } = null!;
    public string ProjectSlug { get; init; } = null!;

    /// <summary>
    /// Prefer the static factories, which fill the related entity with the project.
    /// </summary>
    public ProjectLifecycleEvent(string lifecycleEventType)
    {
        LifecycleEventType = lifecycleEventType;
    }

    public static ProjectLifecycleEvent ProjectCreated(
        long organizationId, long actorUserId, string actorName,
        Guid projectPublicId, string projectName, string projectSlug)
        => new(LifecycleEventTypes.ProjectCreated)
        {
            OrganizationId = organizationId,
            ActorUserId = actorUserId,
            ActorUserName = actorName,
            RelatedEntityId = projectPublicId,
            RelatedEntityType = nameof(Entities.Project),
            ProjectPublicId = projectPublicId,
            ProjectName = projectName,
            ProjectSlug = projectSlug
        };

    public static ProjectLifecycleEvent ProjectArchived(
        long organizationId, long projectId, long actorUserId, string actorName,
        Guid projectPublicId, string projectName, string projectSlug)
        => new(LifecycleEventTypes.ProjectArchived)
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorName,
            RelatedEntityId = projectPublicId,
            RelatedEntityType = nameof(Entities.Project),
            ProjectPublicId = projectPublicId,
            ProjectName = projectName,
            ProjectSlug = projectSlug
        };
}
