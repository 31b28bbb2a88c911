using Qualetro.Modules.Testing.Domain.Authorization;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteSnapshot;

/// <summary>
/// Resources/Actions: <see cref="SnapshotPermissionManifest"/> (<c>tests:write</c>, project in body).
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess]
public record DeleteSnapshotCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SnapshotPublicId,
    long UserId) : ICommand, IProjectScoped;
