/*
 * Immutable request to create a project fixture from raw content in a given format, optionally
 * linked to a schema, answered with a FixtureDetailDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateFixture;

/// <summary>
/// Gated like the other test writes: tests:write plus Editor access to the project.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateFixtureCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string Description,
    FixtureFormat Format,
    string ContentRaw,
    Guid? LinkedSchemaPublicId,
    string Tags,
    long CreatorUserId
) : ICommand<FixtureDetailDto>, IProjectScoped;
