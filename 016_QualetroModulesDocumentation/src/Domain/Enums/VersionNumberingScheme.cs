/*
 * Four version numbering schemes; Semantic is zero, the default value.
 */
namespace Qualetro.Modules.Documentation.Domain.Enums;

public enum VersionNumberingScheme
{
    Semantic,
    Simple,
    DateBased,
    Custom
}
