// =============================================================================
// Testing module
// File      : Application/Commands/UpdateOrgFixtureContent/UpdateOrgFixtureContentCommand.cs
// Purpose   : Replace the raw content of an organization-scoped fixture.
//             Authorization is the org-level manage-governance permission.
// =============================================================================

using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateOrgFixtureContent;

/// <summary>CQRS command: replace an org-scoped fixture's raw content.</summary>
/// <param name="OrganizationId">Organization scoping the request.</param>
/// <param name="FixturePublicId">The fixture to update.</param>
/// <param name="Format">The declared format of <paramref name="ContentRaw"/>.</param>
/// <param name="ContentRaw">The replacement content.</param>
/// <param name="ModifierUserId">The user performing the update; recorded as the modifier.</param>
[RequirePermission("org:manage-governance")]
public record UpdateOrgFixtureContentCommand(
    long OrganizationId,
    Guid FixturePublicId,
    FixtureFormat Format,
    string ContentRaw,
    long ModifierUserId
) : ICommand<FixtureDetailDto>;
