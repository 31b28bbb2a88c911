using MediatR;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CloseMergeRequest;

/// <summary>
/// Closing a merge request needs only Editor access and the same "specs:branch" permission that
/// creating a branch requires.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:branch")]
public record CloseMergeRequestCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid MergeRequestPublicId,
    long UserId
) : ICommand, IProjectScoped;
