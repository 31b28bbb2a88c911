/*
 * Kinds of tree item: page, folder or spec snapshot; Page is zero.
 */
namespace Qualetro.Modules.Documentation.Domain.Enums;

public enum DocTreeItemType
{
    Page,
    Folder,
    SpecSnapshot
}
