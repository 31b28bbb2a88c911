using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetApiDesignAuditLog;

/// <summary>
/// Returns a paginated list of API design audit log entries for an organization (or filtered by spec/entity).
/// </summary>
[RequirePermission("specs:read")]
public record GetApiDesignAuditLogQuery(
    long OrganizationId,
    Guid? SpecPublicId = null,
    string? EntityType = null,
    long? ActorUserId = null,
    DateTime? DateFrom = null,
    DateTime? DateTo = null,
    int Page = 1,
    int PageSize = 50,
    string? Action = null,
    Guid? EntityPublicId = null)
    : IQuery<AuditLogPagedResult>;

/// <summary>
/// Paged audit log result.
/// </summary>
public record AuditLogPagedResult(
    IReadOnlyList<ApiDesignAuditLogDto> Items,
    int TotalCount,
    int Page,
    int PageSize);
