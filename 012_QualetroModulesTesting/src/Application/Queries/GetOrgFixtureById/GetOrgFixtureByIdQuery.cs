/*
 * Defines an organization-level query for one fixture's details by public ID, returning a
 * FixtureDetailDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Persistence;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Application.Queries.GetOrgFixtureById;

/// <summary>
/// Only OrgManageGovernance is required; there is no project access attribute or IProjectScoped,
/// since no project ID is passed.
/// </summary>
[RequirePermission(Permissions.OrgManageGovernance)]
public record GetOrgFixtureByIdQuery(long OrganizationId, Guid FixturePublicId) : IQuery<FixtureDetailDto>;
