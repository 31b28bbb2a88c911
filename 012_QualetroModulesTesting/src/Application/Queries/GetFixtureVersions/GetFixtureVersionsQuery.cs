/*
 * Defines a read query for one fixture's versions, keyed by organization, project and fixture
 * public IDs, returning a single FixtureVersionListDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Persistence;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Application.Queries.GetFixtureVersions;

/// <summary>
/// It carries the same TestsRead permission and Viewer role attributes as the other project-scoped
/// fixture queries.
/// </summary>
[RequirePermission(Permissions.TestsRead)]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetFixtureVersionsQuery(long OrganizationId, Guid ProjectPublicId, Guid FixturePublicId)
    : IQuery<FixtureVersionListDto>, IProjectScoped;
