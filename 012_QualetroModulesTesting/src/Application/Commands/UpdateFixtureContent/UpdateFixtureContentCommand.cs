// =============================================================================
// Testing module
// File      : Application/Commands/UpdateFixtureContent/UpdateFixtureContentCommand.cs
// Purpose   : Replace the raw content of a project fixture.
// =============================================================================

using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateFixtureContent;

/// <summary>CQRS command: replace a project fixture's raw content.</summary>
/// <param name="OrganizationId">Organization scoping the request.</param>
/// <param name="ProjectPublicId">Project containing the fixture.</param>
/// <param name="FixturePublicId">The fixture to update.</param>
/// <param name="Format">The declared format of <paramref name="ContentRaw"/>.</param>
/// <param name="ContentRaw">The replacement content.</param>
/// <param name="ModifierUserId">The user performing the update; recorded as the modifier.</param>
/// <param name="ExpectedRowVersion">The ETag the client last read.</param>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record UpdateFixtureContentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FixturePublicId,
    FixtureFormat Format,
    string ContentRaw,
    long ModifierUserId,
    byte[]? ExpectedRowVersion = null
) : ICommand<FixtureDetailDto>, IProjectScoped;
