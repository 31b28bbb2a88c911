/*
 * Records audit entries per organization and specification, naming the affected entity by type and
 * public Guid with the action and acting user id; the optional user name, changed fields and
 * details default to null, and LogRangeAsync takes a collection of entry requests at once.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Governance;

public interface IAuditTrailService
{
    Task LogAsync(
        long organizationId,
        long apiSpecificationId,
        string entityType,
        Guid entityPublicId,
        string action,
        long actorUserId,
        string? actorUserName = null,
        string? changedFields = null,
        string? details = null,
        CancellationToken cancellationToken = default);

    // Batch-form mirror of LogAsync.
    Task LogRangeAsync(
        IReadOnlyCollection<AuditTrailEntryRequest> entries,
        CancellationToken cancellationToken = default);
}
