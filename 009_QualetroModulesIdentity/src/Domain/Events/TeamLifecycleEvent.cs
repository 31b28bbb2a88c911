using Qualetro.Shared.Events;

namespace Qualetro.Modules.Identity.Domain.Events;

/// <summary>
/// Lifecycle event for organization membership: a member invited ("team.member_invited"), removed
/// ("team.member_removed") or given another role ("team.role_changed"). The affected person is
/// named by public id and display name; the role fields are set only by the events they concern.
/// </summary>
public record TeamLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// Fixed at construction, so a `with` copy keeps the same type string.
    /// </summary>
    public override string LifecycleEventType { get; }

    public Guid AffectedUserPublicId { get; init; }
    public string AffectedUserName { get; init; } = null!;
    public string OrganizationName { get; init; } = null!;

    /// <summary>Role offered by an invite; set on "team.member_invited" only.</summary>
    public string? InvitedRole { get; init; }

    /// <summary>Role before the change; set on "team.role_changed" only.</summary>
    public string? PreviousRole { get; init; }

    /// <summary>Role after the change; set on "team.role_changed" only.</summary>
    public string? NewRole { get; init; }

    /// <summary>
    /// Prefer the static factories, which fill the related entity with the affected person.
    /// </summary>
    public TeamLifecycleEvent(string lifecycleEventType)
    {
        LifecycleEventType = lifecycleEventType;
    }

    /// <summary>
    /// The affected id is the invite's public id, since the invitee may have no user yet.
    /// </summary>
    public static TeamLifecycleEvent MemberInvited(
        long organizationId, long actorUserId, string actorName,
        Guid invitePublicId, string inviteeEmail, string role, string organizationName)
        => new(LifecycleEventTypes.TeamMemberInvited)
        {
            OrganizationId = organizationId,
            ActorUserId = actorUserId,
            ActorUserName = actorName,
            RelatedEntityId = invitePublicId,
            RelatedEntityType = nameof(Entities.OrganizationInvite),
            AffectedUserPublicId = invitePublicId,
            AffectedUserName = inviteeEmail,
            InvitedRole = role,
            OrganizationName = organizationName
        };

    public static TeamLifecycleEvent MemberRemoved(
        long organizationId, long actorUserId, string actorName,
        Guid memberPublicId, string memberName, string organizationName)
        => new(LifecycleEventTypes.TeamMemberRemoved)
        {
            OrganizationId = organizationId,
            ActorUserId = actorUserId,
            ActorUserName = actorName,
            RelatedEntityId = memberPublicId,
            RelatedEntityType = nameof(Entities.OrganizationMember),
            AffectedUserPublicId = memberPublicId,
            AffectedUserName = memberName,
            OrganizationName = organizationName
        };

    public static TeamLifecycleEvent RoleChanged(
        long organizationId, long actorUserId, string actorName,
        Guid targetUserPublicId, string targetUserName, string oldRole, string newRole,
        string organizationName)
        => new(LifecycleEventTypes.TeamRoleChanged)
        {
            OrganizationId = organizationId,
            ActorUserId = actorUserId,
            ActorUserName = actorName,
            RelatedEntityId = targetUserPublicId,
            RelatedEntityType = nameof(Entities.OrganizationMember),
            AffectedUserPublicId = targetUserPublicId,
            AffectedUserName = targetUserName,
            PreviousRole = oldRole,
            NewRole = newRole,
            OrganizationName = organizationName
        };
}
