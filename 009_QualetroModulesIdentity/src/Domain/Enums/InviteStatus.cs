/*
 * Invite lifecycle states with fixed numbers, from Pending 0 to Expired 3.
 */
namespace Qualetro.Modules.Identity.Domain.Enums;

public enum InviteStatus
{
    Pending = 0,
    Accepted = 1,
    Revoked = 2,
    Expired = 3,
}
