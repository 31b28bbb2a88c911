/*
 * Carries the input for creating a project seed, with its pre-run and post-run step lists, a
 * stop-on-error flag and a timeout in seconds, and returns a SeedDetailDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateSeed;

/// <summary>
/// Requires the tests:write permission and the Editor role on the project named by ProjectPublicId.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateSeedCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string? Description,
    IReadOnlyList<SeedStepDto> PreRunSteps,
    IReadOnlyList<SeedStepDto> PostRunSteps,
    bool StopOnError,
    int TimeoutSeconds,
    long CreatorUserId) : ICommand<SeedDetailDto>, IProjectScoped;
