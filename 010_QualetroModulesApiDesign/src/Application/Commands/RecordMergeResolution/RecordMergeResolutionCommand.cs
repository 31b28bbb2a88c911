namespace Qualetro.Modules.ApiDesign.Application.Commands.RecordMergeResolution;

using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

/// <summary>
/// Needs "specs:write" and Editor project access. Records the chosen resolution for one entity, its
/// conflicting fields, the per-field choices keyed by field name, and fields merged automatically.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record RecordMergeResolutionCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    string EntityType,
    Guid EntityPublicId,
    ConflictResolutionAction ResolutionType,
    IReadOnlyList<string> ConflictingFields,
    IReadOnlyDictionary<string, string> FieldChoices,
    IReadOnlyList<string> AutoMergedFields,
    long ActorUserId) : ICommand, IProjectScoped;
