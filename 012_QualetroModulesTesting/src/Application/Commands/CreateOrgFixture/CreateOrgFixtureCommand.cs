/*
 * Immutable request to create an organization-level fixture, answered with a FixtureDetailDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateOrgFixture;

/// <summary>
/// Unlike the project fixture command, it carries no project id or schema link and asks only for
/// org:manage-governance.
/// </summary>
[RequirePermission("org:manage-governance")]
public record CreateOrgFixtureCommand(
    long OrganizationId,
    string Name,
    string Description,
    FixtureFormat Format,
    string ContentRaw,
    string Tags,
    long CreatorUserId
) : ICommand<FixtureDetailDto>;
