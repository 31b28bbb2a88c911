using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetSecurityAuditLogs;

/// <summary>
/// Queries the security audit trail for an organisation.
/// Requires org:manage-members permission.
/// </summary>
[RequirePermission("org:manage-members")]
public record GetSecurityAuditLogsQuery(
    Guid OrganizationPublicId,
    long UserId,
    string? EventType = null,
    string? EventTypePrefix = null,
    string? Action = null,
    string? ActorEmail = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null,
    int Skip = 0,
    int Take = 50
) : IQuery<SecurityAuditLogPagedResult>;
