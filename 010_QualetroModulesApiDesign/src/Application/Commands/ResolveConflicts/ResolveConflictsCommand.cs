using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ResolveConflicts;

/// <summary>
/// Command to resolve conflicts in a branch before merging.
/// </summary>
[RequirePermission("specs:branch")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ResolveConflictsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid BranchPublicId,
    List<ConflictResolutionInput> Resolutions,
    long UserId) : ICommand, IProjectScoped;

/// <summary>
/// Resolution input for a single conflict.
/// </summary>
public record ConflictResolutionInput(
    Guid EntityPublicId,
    string EntityType,
    string Field,
    MergeResolutionType ResolutionType,
    string? CustomValue);
