/*
 * Nine documentation page types; Custom is zero, so it is the default.
 */
namespace Qualetro.Modules.Documentation.Domain.Enums;

public enum DocPageType
{
    Custom,
    GettingStarted,
    Authentication,
    Environments,
    ErrorCodes,
    RateLimits,
    Webhooks,
    Sdks,
    Changelog
}
