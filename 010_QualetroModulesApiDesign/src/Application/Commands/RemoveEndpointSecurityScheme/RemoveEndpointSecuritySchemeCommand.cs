namespace Qualetro.Modules.ApiDesign.Application.Commands.RemoveEndpointSecurityScheme;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

/// <summary>
/// Needs "specs:write" and Editor project access. Unlike the header exclusion command, it carries
/// no organization id, only public ids and the deleting user.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RemoveEndpointSecuritySchemeCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    Guid EndpointSecuritySchemePublicId,
    long DeleterUserId) : ICommand, IProjectScoped;
