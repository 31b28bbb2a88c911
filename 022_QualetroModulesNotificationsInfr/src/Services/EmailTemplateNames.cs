/*
 * Holds string constants naming email templates; they are internal to this assembly and use dotted
 * "user." or "org." prefixes.
 */
namespace Qualetro.Modules.Notifications.Infrastructure.Services;

internal static class EmailTemplateNames
{
    public const string UserEmailVerificationRequested = "user.email_verification_requested";
    public const string UserWelcomeVerifyRequired = "user.welcome_verify_required";
    public const string UserWelcomeOnly = "user.welcome_only";
    public const string OrgInvitePending = "org.invite_pending";
}
