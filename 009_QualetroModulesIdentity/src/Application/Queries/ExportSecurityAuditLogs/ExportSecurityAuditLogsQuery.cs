/*
 * Describes a request for one organization's security audit log entries, answered as a read-only
 * list of SecurityAuditLogDto and narrowed by optional event, action, actor and date filters.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.ExportSecurityAuditLogs;

/// <summary>
/// Every filter defaults to null, so callers may supply only the organization and user identifiers.
/// </summary>
[RequirePermission("org:manage-members")]
public record ExportSecurityAuditLogsQuery(
    Guid OrganizationPublicId,
    long UserId,
    string? EventType = null,
    string? EventTypePrefix = null,
    string? Action = null,
    string? ActorEmail = null,
    DateTime? FromDate = null,
    DateTime? ToDate = null
) : IQuery<IReadOnlyList<SecurityAuditLogDto>>;
