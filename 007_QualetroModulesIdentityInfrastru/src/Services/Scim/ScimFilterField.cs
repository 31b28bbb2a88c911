/*
 * Lists the user attributes a SCIM filter can target.
 */
namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

public enum ScimFilterField
{
    UserName,
    Email,
    ExternalId,
    DisplayName,
}
