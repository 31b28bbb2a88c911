using System;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.ApiDesign.Application.Commands.MergeMergeRequest;

/// <summary>
/// Aprova e efetiva a fusão das alterações no SPEC principal.
/// </summary>
[RequirePermission("specs:merge")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record MergeMergeRequestCommand(
    long OrganizationId,
    Guid ProjectPublicId, Guid SpecPublicId,
    Guid MergeRequestPublicId,
    long UserId) : ICommand, IProjectScoped;
