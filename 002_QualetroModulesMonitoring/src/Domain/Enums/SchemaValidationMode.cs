/*
 * Schema checking levels, where Off is zero and Strict is highest.
 */
namespace Qualetro.Modules.Monitoring.Domain.Enums;

public enum SchemaValidationMode
{
    Off = 0,
    Warn = 1,
    Strict = 2,
}
