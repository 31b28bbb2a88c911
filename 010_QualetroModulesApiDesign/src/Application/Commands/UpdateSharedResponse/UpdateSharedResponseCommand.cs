/*
 * Carries the full replacement values for one shared response, found by organization, project and
 * response IDs, plus the modifying user.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateSharedResponse;

/// <summary>
/// Both the specs:write permission and Editor access to the project are required.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateSharedResponseCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SharedResponsePublicId,
    string Name,
    string? Description,
    string ContentType,
    string? SchemaJson,
    string? Headers,
    string? Example,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand<ConcurrencyResult>, IProjectScoped;
