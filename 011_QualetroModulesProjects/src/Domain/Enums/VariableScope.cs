/*
 * Scopes a variable can belong to, also recorded with secret audit entries.
 */
namespace Qualetro.Modules.Projects.Domain.Enums;

public enum VariableScope
{
    Organization,
    Project,
    Personal
}
