namespace Qualetro.Modules.ApiDesign.Application.Commands.RemoveHeaderExclusion;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

/// <summary>
/// Needs the "specs:write" permission and Editor access to the project the command targets. The
/// exclusion is addressed through spec and response public ids, with the acting user.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RemoveHeaderExclusionCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponsePublicId,
    Guid ExclusionPublicId,
    long UserId) : ICommand, IProjectScoped;
