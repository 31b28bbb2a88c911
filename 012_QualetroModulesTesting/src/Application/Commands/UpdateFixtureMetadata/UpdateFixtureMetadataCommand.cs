// =============================================================================
// Testing module
// File      : Application/Commands/UpdateFixtureMetadata/UpdateFixtureMetadataCommand.cs
// Purpose   : Update a fixture's human-facing metadata (name, description, tags,
//             linked schema) without touching its raw content.
// =============================================================================

using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateFixtureMetadata;

/// <summary>CQRS command: update a fixture's name, description, tags, and/or linked schema.</summary>
/// <param name="OrganizationId">Organization scoping the request.</param>
/// <param name="ProjectPublicId">Project containing the fixture.</param>
/// <param name="FixturePublicId">The fixture to update.</param>
/// <param name="Name">The new fixture name.</param>
/// <param name="Description">The new description.</param>
/// <param name="Tags">The new tag list.</param>
/// <param name="LinkedSchemaPublicId">The schema this fixture is meant to validate against, or null to unlink.</param>
/// <param name="ModifierUserId">The user performing the update; recorded as the modifier.</param>
/// <param name="ExpectedRowVersion">The ETag the client last read.</param>
[RequirePermission("tests:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record UpdateFixtureMetadataCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid FixturePublicId,
    string Name,
    string Description,
    string Tags,
    Guid? LinkedSchemaPublicId,
    long ModifierUserId,
    byte[]? ExpectedRowVersion = null
) : ICommand<FixtureDetailDto>, IProjectScoped;
