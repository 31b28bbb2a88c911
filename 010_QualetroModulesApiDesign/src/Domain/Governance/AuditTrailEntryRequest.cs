/*
 * Immutable input for one audit trail entry; the actor name, changed fields and details are
 * optional and default to null.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Governance;

public sealed record AuditTrailEntryRequest(
    long OrganizationId,
    long ApiSpecificationId,
    string EntityType,
    Guid EntityPublicId,
    string Action,
    long ActorUserId,
    string? ActorUserName = null,
    string? ChangedFields = null,
    string? Details = null);
