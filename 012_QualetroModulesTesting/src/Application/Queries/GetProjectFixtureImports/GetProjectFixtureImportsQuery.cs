/*
 * Defines a read query listing the fixture imports of one project, keyed by organization and
 * project public ID, returning a ProjectFixtureImportListDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.ValueObjects;
using Qualetro.Modules.Testing.Infrastructure.Persistence;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.Extensions;

namespace Qualetro.Modules.Testing.Application.Queries.GetProjectFixtureImports;

/// <summary>
/// Unlike the fixture-specific queries it takes no fixture ID; TestsRead, the Viewer role and
/// IProjectScoped tie it to the project alone.
/// </summary>
[RequirePermission(Permissions.TestsRead)]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetProjectFixtureImportsQuery(long OrganizationId, Guid ProjectPublicId) : IQuery<ProjectFixtureImportListDto>, IProjectScoped;
