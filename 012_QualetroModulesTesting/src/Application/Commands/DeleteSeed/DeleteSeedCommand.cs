using Qualetro.Modules.Testing.Domain.Authorization;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteSeed;

/// <summary>
/// Resources/Actions: <see cref="SeedPermissionManifest"/> (<c>tests:write</c>, project in body).
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess]
public record DeleteSeedCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SeedPublicId,
    long ModifierUserId) : ICommand, IProjectScoped;
