using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.LinkResponseHeader;

/// <summary>
/// Unlike the other commands here, this one carries no OrganizationId. Project scope comes from
/// ProjectPublicId alone, with Editor access and "specs:write" required.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record LinkResponseHeaderCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponseHeaderPublicId,
    Guid HeaderComponentPublicId,
    long ModifierUserId) : ICommand, IProjectScoped;
