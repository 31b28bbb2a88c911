/*
 * Chooses how an import handles duplicate variables: skip, overwrite, or error.
 */
namespace Qualetro.Modules.Projects.Domain.Enums;

public enum ImportDuplicateStrategy
{
    Skip,
    Overwrite,
    Error
}
