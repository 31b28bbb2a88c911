/*
 * Record carrying the replacement fields for one header of a response component. Unlike the
 * component update, it has no version id or expected row version and returns no result.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponseComponentHeader;

/// <summary>
/// It needs the same specs:write permission and Editor project role as the component update.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateResponseComponentHeaderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponseComponentPublicId,
    Guid ResponseHeaderPublicId,
    string Name,
    string SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    string? Example,
    long ModifierUserId) : ICommand, IProjectScoped;
