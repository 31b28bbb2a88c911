using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Security;

namespace Qualetro.Modules.Notifications.Domain.Entities;

/// <summary>
/// Represents a waitlist entry (pending subscription confirmation).
///
/// The record only knows email + IP + token. Emails are normalized so that one address
/// maps to one entry.
///
/// Token storage: only the SHA-256 hash is persisted. The plaintext is returned once to
/// the caller so it can be sent in the verification email.
///
/// Expiry: the default expiry window is 14 days and can be overridden per call.
/// Confirmation fails once the entry is past its expiry.
/// </summary>
public class WaitlistEntry : AuditableEntity
{
    /// <summary>Plaintext token size in bytes (256 bits → 43-char Base64 URL of 32 bytes).</summary>
    private const int TokenByteLength = 32;

    /// <summary>Default expiry window if not overridden by the caller.</summary>
    private const int DefaultTtlDays = 14;

    /// <summary>Normalized (lowercased, trimmed) email.</summary>
    public string Email { get; private set; } = null!;

    /// <summary>SHA-256 hash of the plaintext token. The plaintext is never stored.</summary>
    public string ConfirmationTokenHash { get; private set; } = null!;

    /// <summary>When this entry becomes invalid for confirmation.</summary>
    public DateTime ExpiresAt { get; private set; }

    /// <summary>When clicking the verification link succeeded. Null while still pending.</summary>
    public DateTime? ConfirmedAt { get; private set; }

    /// <summary>True once the verification link has been used (ConfirmedAt is set).</summary>
    public bool IsConfirmed => ConfirmedAt.HasValue;

    /// <summary>Client IP captured at signup.</summary>
    public string? SignupIp { get; private set; }

    #region Constructors and factory

    // For EF Core
    private WaitlistEntry() { }

    /// <summary>
    /// Create a new pending entry. The plaintext token is returned separately so the caller
    /// can put it in the URL — it is intentionally NOT stored on the entity.
    /// </summary>
    /// <param name="email">Raw email; will be trimmed and lowercased by Normalize.</param>
    /// <param name="signupIp">Client IP captured at signup.</param>
    /// <param name="ttl">Override the default expiry window (currently 14 days); null uses default.</param>
    /// <returns>The persisted-shape entity and the plaintext token to embed in the email.</returns>
    public static (WaitlistEntry Entry, string PlaintextToken) Create(string email, string? signupIp, TimeSpan? ttl = null)
    {
        // The plaintext token leaves this method only in the returned tuple; the entity keeps just
        // its hash.
        var token = GenerateSecureToken();
        var entry = new WaitlistEntry
        {
            Email = Normalize(email),
            ConfirmationTokenHash = HashToken(token),
            ExpiresAt = DateTime.UtcNow.Add(ttl ?? TimeSpan.FromDays(DefaultTtlDays)),
            SignupIp = signupIp
        };

        return (entry, token);
    }

    /// <summary>
    /// Issue a new plaintext token for a resend. The hash is replaced, so any previously
    /// emailed link no longer verifies.
    /// </summary>
    public string IssueNewToken(TimeSpan? ttl = null)
    {
        // Replacing the hash invalidates the earlier link, and the expiry window restarts from
        // now.
        var token = GenerateSecureToken();
        ConfirmationTokenHash = HashToken(token);
        ExpiresAt = DateTime.UtcNow.Add(ttl ?? TimeSpan.FromDays(DefaultTtlDays));
        return token;
    }

    /// <summary>
    /// Mark the entry confirmed. Returns false if the entry is already past ExpiresAt.
    /// Idempotent on the already-confirmed path.
    /// </summary>
    public bool Confirm(DateTime nowUtc)
    {
        // The confirmed check runs first, so an already-confirmed entry stays confirmed even after
        // it expires.
        if (ConfirmedAt.HasValue) return true;          // idempotent re-confirm
        // The comparison uses <=, so a link used at exactly ExpiresAt is already treated as
        // expired.
        if (ExpiresAt <= nowUtc) return false;          // expired link

        ConfirmedAt = nowUtc;
        return true;
    }

    #endregion

    #region Token helpers

    /// <summary>
    /// SHA-256 of the plaintext, hex-encoded. Single source of truth — every lookup and
    /// every reissue path must call this.
    /// </summary>
    public static string HashToken(string plaintext)
    {
        // Blank input throws, so an empty token can never be hashed into a lookup value.
        ArgumentException.ThrowIfNullOrWhiteSpace(plaintext);
        return Hashing.Sha256HexLower(plaintext);
    }

    /// <summary>
    /// Trim + ToLowerInvariant, so that addresses differing only in case or surrounding
    /// whitespace are treated as the same entry.
    /// </summary>
    public static string Normalize(string email)
    {
        // Blank input throws before any normalizing happens.
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        return email.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Cryptographically unpredictable, URL-safe Base64 token from 32 random bytes.
    /// </summary>
    private static string GenerateSecureToken() => SecureTokens.GenerateBase64Url(TokenByteLength);

    #endregion
}
