/*
 * Null handling for schemas; Strict is 0 and therefore the default.
 */
namespace Qualetro.Modules.Testing.Domain.Enums;

public enum SchemaNullMode { Strict = 0, AllowNulls = 1 }
