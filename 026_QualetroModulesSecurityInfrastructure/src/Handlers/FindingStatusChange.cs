using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Security.Domain.Entities;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>
/// What single and bulk status updates share: accepting a risk needs a reason, the assignee
/// must be a user of the organization, and each change is kept in the finding's history.
/// </summary>
internal static class FindingStatusChange
{
    public static async Task<long?> ValidateAsync(
        IIdentityModule identityModule, long organizationId, FindingStatus newStatus, Guid? assignedToUserPublicId,
        string? resolutionNotes, CancellationToken ct)
    {
        if (newStatus == FindingStatus.AcceptedRisk && string.IsNullOrWhiteSpace(resolutionNotes))
            throw ValidationException.ForProperty("ResolutionNotes", "Accepting a risk needs the reason in the resolution notes.");
        if (assignedToUserPublicId is not { } assignee)
            return null;
        return await identityModule.GetUserIdByPublicIdAsync(assignee, organizationId, ct)
            ?? throw new NotFoundException("User", assignee);
    }

    public static FindingStatusHistory Apply(SecurityFinding finding, FindingStatus newStatus, long? assigneeId, string? notes, long actorUserId)
    {
        var history = new FindingStatusHistory(finding.Id, finding.Status, newStatus, actorUserId, notes);
        finding.ChangeStatus(newStatus, assigneeId, string.IsNullOrWhiteSpace(notes) ? null : notes, actorUserId);
        return history;
    }
}
