using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateMergeRequest;

namespace Qualetro.Modules.ApiDesign.Application.Commands.AddMergeRequestComment;

/// <summary>
/// Requires both Editor access to the project and the specs:review permission. The optional
/// entity type, public id and field pin the comment to a spec element.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:review")]
public record AddMergeRequestCommentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid MergeRequestPublicId,
    string Content,
    Guid? ParentCommentPublicId,
    string? EntityType,
    Guid? EntityPublicId,
    string? Field,
    long UserId
) : ICommand<MergeRequestCommentDto>, IProjectScoped;
