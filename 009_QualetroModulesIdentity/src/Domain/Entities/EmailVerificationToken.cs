using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// A single-use link token that proves a user owns their email address. Only the lower-case hex
/// SHA-256 of the raw token is stored; the raw token goes out in the mail.
/// </summary>
public class EmailVerificationToken : Entity
{
    /// <summary>How long a link stays usable.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(24);

    public long UserId { get; private set; }
    public string TokenHash { get; private set; } = null!;
    public DateTime CreatedAt { get; private set; }
    public DateTime ExpiresAt { get; private set; }

    /// <summary>When the token was consumed or invalidated; null while it is still open.</summary>
    public DateTime? UsedAt { get; private set; }

    public bool IsValid => UsedAt is null && ExpiresAt > DateTime.UtcNow;

    private EmailVerificationToken() { }

    /// <summary>Creates a token row and returns it with the raw token for the mail.</summary>
    public static (EmailVerificationToken Token, string RawToken) Create(long userId)
    {
        var rawToken = SecureTokens.GenerateBase64Url();
        var now = DateTime.UtcNow;
        var token = new EmailVerificationToken
        {
            UserId = userId,
            TokenHash = Hashing.Sha256HexLower(rawToken),
            CreatedAt = now,
            ExpiresAt = now + Lifetime,
        };
        return (token, rawToken);
    }

    public void MarkAsUsed() => UsedAt ??= DateTime.UtcNow;

    /// <summary>Closes the token unused, e.g. when a newer one is sent.</summary>
    public void Invalidate(DateTime now) => UsedAt ??= now;
}
