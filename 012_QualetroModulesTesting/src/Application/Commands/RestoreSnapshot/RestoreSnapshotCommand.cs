using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.RestoreSnapshot;

/// <summary>
/// Restores the suite's fixture bindings to the state captured in the
/// given snapshot. Existing bindings are deleted, then re-created from
/// the snapshot. Does NOT create a new fixture version — the bound
/// fixtures themselves are unchanged; only which version of each
/// fixture is linked to the suite.
/// </summary>
[RequirePermission("tests:execute")]
[RequireProjectAccess]
public record RestoreSnapshotCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SnapshotPublicId,
    long UserId)
    : ICommand<SnapshotRestoreResultDto>, IProjectScoped;
