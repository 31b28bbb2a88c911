/*
 * Immutable query record asking for the EnvironmentAuthDto of one environment, identified by
 * organization, project and environment ids.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetEnvironmentAuth;

/// <summary>
/// Unlike the test run and suite queries, this one carries ProjectPublicId itself and implements
/// IProjectScoped.
/// </summary>
[RequireProjectAccess]
[RequirePermission("tests:read")]
public record GetEnvironmentAuthQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid EnvironmentPublicId) : IQuery<EnvironmentAuthDto>, IProjectScoped;
