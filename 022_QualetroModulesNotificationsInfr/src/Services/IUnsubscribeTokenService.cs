/*
 * Declares building an unsubscribe URL and validating unsubscribe tokens.
 */
namespace Qualetro.Modules.Notifications.Infrastructure.Services;

public interface IUnsubscribeTokenService
{
    string GenerateUnsubscribeUrl(long userId, long organizationId, string category);
    /// <summary>
    /// A null result means the token gave no payload.
    /// </summary>
    UnsubscribePayload? ValidateToken(string token);
}
