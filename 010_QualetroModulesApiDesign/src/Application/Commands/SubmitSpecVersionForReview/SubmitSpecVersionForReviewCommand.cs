/*
 * Immutable command record with no result value that names one spec version by project, spec and
 * version identifiers, and carries no organization id.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
namespace Qualetro.Modules.ApiDesign.Application.Commands.SubmitSpecVersionForReview;
/// <summary>
/// The user id field is named ModifierUserId here, not UserId as in the other command records.
/// </summary>
[RequirePermission(Permissions.SpecsWrite)]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record SubmitSpecVersionForReviewCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    long ModifierUserId) : ICommand, IProjectScoped;
