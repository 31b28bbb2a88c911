/*
 * Carries every value needed to update one header component of a project, which is found by its
 * organization, project and component public ids.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateProjectHeaderComponent;

/// <summary>
/// Callers need the specs:write permission and the Editor project role.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateProjectHeaderComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid HeaderComponentPublicId,
    string Name,
    string SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    long ModifierUserId,
    byte[] ExpectedRowVersion) : ICommand, IProjectScoped;
