/*
 * Explicit values pin Inherit to 0, so default(AuthMode) is Inherit.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum AuthMode
{
    Inherit = 0,
    Custom = 1,
    None = 2,
}
