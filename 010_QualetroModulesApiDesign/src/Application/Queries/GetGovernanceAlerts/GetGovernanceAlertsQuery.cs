/*
 * Defines an organization-wide request for governance alerts and the flat record that each alert
 * is returned as.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetGovernanceAlerts;

/// <summary>
/// UnresolvedOnly defaults to true, so a caller that leaves it out passes true.
/// </summary>
[RequireOrgMembership]
public record GetGovernanceAlertsQuery(long OrganizationId, bool UnresolvedOnly = true) : IQuery<IReadOnlyList<GovernanceAlertDto>>;

public record GovernanceAlertDto(
    Guid Id,
    string AlertType,
    string Severity,
    Guid SpecPublicId,
    string SpecName,
    string Message,
    bool IsResolved,
    DateTime? ResolvedAt,
    DateTime CreatedAt
);
