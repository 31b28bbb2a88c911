/*
 * Rebase action kinds: MainAdded, Refresh, MainDeleted or Conflict.
 */
namespace Qualetro.Modules.ApiDesign.Domain.Enums;

public enum RebaseActionKind
{
    MainAdded,
    Refresh,
    MainDeleted,
    Conflict,
}
