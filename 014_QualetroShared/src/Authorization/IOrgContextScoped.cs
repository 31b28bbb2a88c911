namespace Qualetro.Shared.Authorization;

/// <summary>
/// A request that names its organization (e.g. from the route); checked against the caller's
/// organization context by <see cref="RequireOrgContextMatchAttribute"/>.
/// </summary>
public interface IOrgContextScoped
{
    Guid OrganizationPublicId { get; }
}
