/*
 * Numbering starts at 1, so the default value 0 matches no member.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum OnErrorBehavior { Ignore = 1, Stop = 2, Abort = 3 }
