namespace Qualetro.Modules.MockServer.Domain.Enums;

/// <summary>
/// Category buckets for Faker-token matching rules.
/// </summary>
public enum MatchingRuleCategory
{
    /// <summary>
    /// Values are explicit, so inserting a category keeps the existing numbers unchanged.
    /// </summary>
    Person     = 0,
    Location   = 1,
    Internet   = 2,
    DateTime   = 3,
    Finance    = 4,
    Identifier = 5,
    Media      = 6,
    Misc       = 7,
}
