/*
 * Defines a read query, keyed by organization, project and fixture public IDs, whose result is a
 * read-only list of FixtureConsumerDto items.
 */
using MediatR;
using Qualetro.Modules.Testing.Infrastructure.Persistence;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Exceptions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Modules;
using Qualetro.Shared.Extensions;

namespace Qualetro.Modules.Testing.Application.Queries.GetFixtureUsedBy;

/// <summary>
/// Attributes require the TestsRead permission and the Viewer project role; IProjectScoped goes
/// with the ProjectPublicId parameter.
/// </summary>
[RequirePermission(Permissions.TestsRead)]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetFixtureUsedByQuery(long OrganizationId, Guid ProjectPublicId, Guid FixturePublicId)
    : IQuery<IReadOnlyList<FixtureConsumerDto>>, IProjectScoped;
