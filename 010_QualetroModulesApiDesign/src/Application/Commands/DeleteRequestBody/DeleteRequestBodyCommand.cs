/*
 * Identifies a request body by its project, spec and endpoint ids, with no organization id and no
 * request body id.
 */
namespace Qualetro.Modules.ApiDesign.Application.Commands.DeleteRequestBody;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

/// <summary>
/// Endpoint-level deletes use the same authorization attributes.
/// </summary>
[RequirePermission("specs:delete")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record DeleteRequestBodyCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    long DeleterUserId) : ICommand, IProjectScoped;
