/*
 * Kinds of organization documentation, numbered zero to five, with Custom last.
 */
namespace Qualetro.Modules.Identity.Domain.Enums;

public enum OrganizationDocType
{
    GettingStarted = 0,
    Authentication = 1,
    ErrorHandling = 2,
    RateLimits = 3,
    Changelog = 4,
    Custom = 5,
}
