/*
 * Requests one page of a project's scan runs, returned as a ScanRunListDto.
 */
using Qualetro.Modules.Security.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Security.Application.Queries.GetScanRuns;

/// <summary>
/// Profile and status are nullable; without paging arguments the page is 1 and the size is 25.
/// </summary>
[RequirePermission("security:read")]
[RequireProjectAccess]
public record GetScanRunsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid? ScanProfilePublicId,
    ScanStatus? Status,
    int Page = 1,
    int PageSize = 25) : IQuery<ScanRunListDto>, IProjectScoped;
