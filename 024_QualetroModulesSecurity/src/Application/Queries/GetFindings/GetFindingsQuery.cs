/*
 * Defines the paged, filterable findings-list request and the keys it can be sorted by; the
 * optional filters are nullable, and paging uses Skip and Take.
 */
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetFindings;

/// <summary>
/// Sort keys for GetFindingsQuery.SortBy; FirstSeen is the enum's default value (0).
/// </summary>
public enum GetFindingsSortBy
{
    FirstSeen,
    LastSeen,
    Severity,
    Status,
    Title
}

[RequirePermission("security:read")]
[RequireProjectAccess]
public record GetFindingsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    FindingStatus? Status,
    Severity? Severity,
    string? ScannerId,
    long? AssignedToUserId,
    bool AssignedToMe,
    long? CurrentUserId,
    string? Search,
    GetFindingsSortBy SortBy,
    int Skip,
    int Take) : IQuery<SecurityFindingListDto>, IProjectScoped;
