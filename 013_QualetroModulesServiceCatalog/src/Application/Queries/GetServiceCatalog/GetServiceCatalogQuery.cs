/*
 * Query record for one organization's service catalog list, returned as a
 * ServiceCatalogListResponse, with optional filters plus sorting and paging.
 */
using Qualetro.Modules.ServiceCatalog.Contracts.Dtos;
using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ServiceCatalog.Application.Queries.GetServiceCatalog;

/// <summary>
/// Team, maturity and score filters are nullable; SortBy and SortOrder are plain strings, so this
/// type does not restrict their values.
/// </summary>
[RequirePermission(Permissions.CatalogRead)]
public record GetServiceCatalogQuery(
    long OrganizationId,
    Guid? TeamPublicId,
    MaturityLevel[]? MaturityLevels,
    int? MinScore,
    int? MaxScore,
    string SortBy,
    string SortOrder,
    int Page,
    int PageSize) : IQuery<ServiceCatalogListResponse>;
