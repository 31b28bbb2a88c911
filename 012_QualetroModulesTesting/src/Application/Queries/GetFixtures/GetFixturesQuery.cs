/*
 * Immutable query record asking for a FixtureListDto for one project, with an optional tag filter
 * and paging values.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetFixtures;

/// <summary>
/// Callers that omit the optional arguments get no tag filter, Skip 0 and Take 100.
/// </summary>
[RequireProjectAccess]
[RequirePermission("tests:read")]
public record GetFixturesQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    string? TagFilter = null,
    int Skip = 0,
    int Take = 100) : IQuery<FixtureListDto>, IProjectScoped;
