/*
 * Matching data types with fixed integers; unset values read Any.
 */
namespace Qualetro.Modules.MockServer.Domain.Enums;

public enum MatchingDataType
{
    Any     = 0,
    String  = 1,
    Integer = 2,
    Number  = 3,
    Boolean = 4,
}
