/*
 * Six categories a changelog entry can fall under, Added through Security.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public enum ChangelogCategory
{
    Added,
    Changed,
    Removed,
    Fixed,
    Deprecated,
    Security,
}
