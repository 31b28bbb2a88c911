/*
 * How many personas an ISecurityScanner needs: none, one or several.
 */
namespace Qualetro.Modules.Security.Domain.Enums;

public enum PersonaRequirement
{
    None,
    Single,
    Multiple,
}
