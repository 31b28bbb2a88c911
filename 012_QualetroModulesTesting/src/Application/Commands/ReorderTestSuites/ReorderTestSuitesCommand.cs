using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.ReorderTestSuites;

/// <summary>
/// Reorders the direct-child suites of a parent (given by
/// <c>ParentFolderPublicId</c>, or the ROOT when null) to match the
/// supplied sibling order. All supplied ids must be non-deleted suites in
/// the same project and parent scope; ids not appearing in the list keep
/// their existing relative order and are shifted after the reordered
/// block. Single round-trip rewrite of <c>position</c> — no secondary
/// command per item.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccess]
public record ReorderTestSuitesCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    IReadOnlyList<Guid> SuiteIds,
    long ModifierUserId,
    Guid? ParentFolderPublicId = null)
    : ICommand, IProjectScoped;
