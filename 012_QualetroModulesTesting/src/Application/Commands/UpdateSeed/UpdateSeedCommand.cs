/*
 * Immutable request carrying a seed's new settings and its pre-run and post-run step lists,
 * answered with a SeedDetailDto and gated on tests:write plus Editor project access.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateSeed;

/// <summary>
/// This command carries ProjectPublicId itself and implements IProjectScoped, instead of naming a
/// resource to find the project through.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateSeedCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SeedPublicId,
    string Name,
    string Description,
    IReadOnlyList<SeedStepDto> PreRunSteps,
    IReadOnlyList<SeedStepDto> PostRunSteps,
    bool StopOnError,
    int TimeoutSeconds,
    long ModifierUserId,
    byte[]? ExpectedRowVersion = null) : ICommand<SeedDetailDto>, IProjectScoped;
