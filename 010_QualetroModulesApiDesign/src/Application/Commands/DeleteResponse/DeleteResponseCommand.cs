/*
 * Identifies one response by its project, spec, endpoint and response ids, plus the deleting user.
 */
namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteResponse;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

/// <summary>
/// Like the request body delete, this command carries no organization id.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteResponseCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    Guid ResponsePublicId,
    long DeleterUserId) : ICommand, IProjectScoped;
