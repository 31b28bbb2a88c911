using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DryRunSeed;

/// <summary>
/// Dry run of a seed for the given environment and phase.
/// </summary>
[RequirePermission("tests:execute")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DryRunSeedCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SeedPublicId,
    Guid? EnvironmentPublicId,
    SeedRunPhase Phase,
    long UserId)
    : ICommand<SeedDryRunResultDto>, IProjectScoped;
