/*
 * Immutable request to record a named snapshot in one project, referencing an environment and a
 * base seed by public id.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.RecordSnapshot;

/// <summary>
/// Needs tests:execute rather than the tests:write that the other commands here require.
/// </summary>
[RequirePermission("tests:execute")]
[RequireProjectAccess]
public record RecordSnapshotCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string? Description,
    Guid EnvironmentPublicId,
    Guid BaseSeedPublicId,
    long UserId
) : ICommand<SnapshotDetailDto>, IProjectScoped;
