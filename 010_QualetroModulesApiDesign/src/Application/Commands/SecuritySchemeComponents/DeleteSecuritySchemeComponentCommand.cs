/*
 * Immutable command naming one security scheme component to delete within an organization,
 * project, spec and version, plus the deleting user; it declares no result value.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.SecuritySchemeComponents;

/// <summary>
/// Deletion carries its own specs:delete permission, not specs:write, at the Editor role.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteSecuritySchemeComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid SecuritySchemeComponentPublicId,
    Guid VersionPublicId,
    long DeleterUserId) : ICommand, IProjectScoped;
