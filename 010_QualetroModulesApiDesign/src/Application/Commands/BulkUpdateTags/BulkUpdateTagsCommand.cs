using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.BulkUpdateTags;

/// <summary>
/// Command to bulk update tags for multiple endpoints.
/// </summary>
[RequirePermission(new[] { "specs:write" })]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record BulkUpdateTagsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid[] EndpointPublicIds,
    string[] TagsToAdd,
    string[] TagsToRemove,
    long ModifierUserId)
    : ICommand, MediatR.IRequest, IProjectScoped;
