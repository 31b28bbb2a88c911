namespace Qualetro.Modules.Identity.Infrastructure.Services;

/// <summary>
/// Scoped, per-request cache of the authenticated user's display info. Once seeded,
/// later display reads reuse the same request-scoped view without a second identity
/// load. Tenancy columns live on <see cref="RequestOrganizationCache"/>.
/// </summary>
public sealed class RequestUserCache
{
    public long? UserId { get; private set; }
    public Guid? UserPublicId { get; private set; }
    public string? UserName { get; private set; }
    public string? UserEmail { get; private set; }

    /// <summary>
    /// True only after Seed; the other properties stay null until then.
    /// </summary>
    public bool HasUser => UserId is not null;

    /// <summary>
    /// Every call replaces all four fields together, so the values always come from one seed.
    /// </summary>
    public void Seed(long userId, Guid userPublicId, string userName, string userEmail)
    {
        UserId = userId;
        UserPublicId = userPublicId;
        UserName = userName;
        UserEmail = userEmail;
    }
}
