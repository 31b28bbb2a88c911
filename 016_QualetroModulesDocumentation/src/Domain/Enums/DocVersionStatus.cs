/*
 * Four version states; Draft is zero, the value an unset status holds.
 */
namespace Qualetro.Modules.Documentation.Domain.Enums;

public enum DocVersionStatus
{
    Draft,
    Review,
    Published,
    Archived
}
