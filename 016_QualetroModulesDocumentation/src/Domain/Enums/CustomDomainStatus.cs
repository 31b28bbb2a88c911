/*
 * Seven custom domain states; None is zero, the default for unset fields.
 */
namespace Qualetro.Modules.Documentation.Domain.Enums;

public enum CustomDomainStatus
{
    None,
    PendingVerification,
    Verified,
    ProvisioningSsl,
    Active,
    Failed,
    Suspended
}
