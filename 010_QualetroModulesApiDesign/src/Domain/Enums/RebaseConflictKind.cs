/*
 * Rebase conflict kinds pairing an edit or delete on each side.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum RebaseConflictKind
{
    EditVsEdit,
    DeleteVsEdit,
    EditVsDelete,
}
