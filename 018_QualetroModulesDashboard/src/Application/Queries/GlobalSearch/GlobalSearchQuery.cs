/*
 * Carries a search over one organization, optionally limited to entity types and paged by Limit
 * and Skip.
 */
using MediatR;
using Qualetro.Modules.Dashboard.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Dashboard.Application.Queries.GlobalSearch;

/// <summary>
/// With defaults, a search returns at most 5 results from offset 0, with no type list.
/// </summary>
[RequireOrgMembership]
public record GlobalSearchQuery(
    long OrganizationId,
    string Query,
    SearchEntityType[]? Types = null,
    int Limit = 5,
    int Skip = 0) : IQuery<SearchResultsDto>;
