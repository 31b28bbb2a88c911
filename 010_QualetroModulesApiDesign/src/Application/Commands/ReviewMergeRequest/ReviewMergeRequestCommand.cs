using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ReviewMergeRequest;

/// <summary>
/// Needs "specs:review" plus project Editor access; Decision carries the reviewer's verdict,
/// and Comment may be null.
/// </summary>
[RequirePermission("specs:review")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ReviewMergeRequestCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid MergeRequestPublicId,
    ReviewStatus Decision,
    string? Comment,
    long ReviewerUserId) : Shared.CQRS.ICommand, IProjectScoped;
