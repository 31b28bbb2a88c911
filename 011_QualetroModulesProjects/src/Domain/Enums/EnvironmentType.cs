/*
 * Lists the stage kinds an environment can have, plus a Custom option.
 */
namespace Qualetro.Modules.Projects.Domain.Enums;

public enum EnvironmentType
{
    Development,
    Test,
    Staging,
    Production,
    Custom
}
