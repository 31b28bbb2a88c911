/*
 * Query record fetching one snapshot's detail inside an organization's project, with the project
 * and the snapshot both named by public ids.
 */
using MediatR;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetSnapshotById;

/// <summary>
/// Needs tests:read and the Editor project role on the project given directly by ProjectPublicId.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record GetSnapshotByIdQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SnapshotPublicId
) : IQuery<SnapshotDetailDto>, IProjectScoped;
