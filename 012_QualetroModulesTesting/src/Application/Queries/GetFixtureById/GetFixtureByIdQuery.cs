/*
 * Immutable query record asking for the FixtureDetailDto of one fixture, identified by
 * organization, project and fixture ids.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetFixtureById;

[RequireProjectAccess]
[RequirePermission("tests:read")]
public record GetFixtureByIdQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FixturePublicId) : IQuery<FixtureDetailDto>, IProjectScoped;
