/*
 * Immutable request to replace an organization header component's fields, carrying the modifier's
 * user ID and an expected row version, and declaring no result type.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateOrgHeaderComponent;

/// <summary>
/// Tagged with the org:manage-governance permission and no project access attribute.
/// </summary>
[RequirePermission("org:manage-governance")]
public record UpdateOrgHeaderComponentCommand(
    long OrganizationId,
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
    byte[] ExpectedRowVersion) : ICommand;
