/*
 * Immutable request to run one seed in a project in a given phase, optionally against one
 * environment, made by the given user; handling it yields a SeedExecutionResultDto.
 */
using Qualetro.Modules.Testing.Application.Commands.DryRunSeed;
using Qualetro.Modules.Testing.Application.Validation;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.RunSeed;

/// <summary>
/// Unlike the report and test case commands, access is checked with RequireProjectAccess, since
/// ProjectPublicId is carried directly and the record implements IProjectScoped;
/// EnvironmentPublicId may be null, so no environment need be named.
/// </summary>
[RequirePermission("tests:execute")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record RunSeedCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SeedPublicId,
    Guid? EnvironmentPublicId,
    SeedRunPhase Phase,
    long UserId
) : ICommand<SeedExecutionResultDto>, IProjectScoped;
