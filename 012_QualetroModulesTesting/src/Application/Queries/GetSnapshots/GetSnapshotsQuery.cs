/*
 * Query record for one page of a project's snapshots, with the page chosen by Skip and Take.
 */
using MediatR;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetSnapshots;

/// <summary>
/// Skip and Take are plain ints, and this record sets no bounds on them.
/// </summary>
[RequirePermission("tests:read")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record GetSnapshotsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    int Skip,
    int Take
) : IQuery<SnapshotListDto>, IProjectScoped;
