/*
 * Carries one rebase preview conflict: clone ID, entity type, name and conflict kind.
 */
namespace Qualetro.Modules.ApiDesign.Application.Queries.GetRebasePreview;

public record RebaseConflictDto(
    Guid CloneId,
    string EntityType,
    string Name,
    string ConflictKind);
