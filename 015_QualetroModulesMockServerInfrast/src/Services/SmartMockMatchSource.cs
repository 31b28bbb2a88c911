/*
 * Lists the four sources a smart-mock match can come from, ending with a fallback.
 */
namespace Qualetro.Modules.MockServer.Infrastructure.Services;

public enum SmartMockMatchSource
{
    SchemaFormat,
    CustomRule,
    BuiltInRule,
    Fallback,
}
