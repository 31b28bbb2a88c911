/*
 * Defines an organization-level, paged fixture list query with an optional tag filter, returning a
 * FixtureListDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Persistence;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetOrgFixtures;

/// <summary>
/// Defaults are a null tag filter, Skip 0 and Take 100, so a call with only OrganizationId asks for
/// the first 100 entries.
/// </summary>
[RequirePermission(Permissions.OrgManageGovernance)]
public record GetOrgFixturesQuery(long OrganizationId, string? TagFilter = null, int Skip = 0, int Take = 100) : IQuery<FixtureListDto>;
