namespace Qualetro.Shared.Abstractions;

/// <summary>
/// An entity owned by exactly one organization; filtered and stamped by the tenant rules.
/// </summary>
public interface ITenantEntity
{
    long OrganizationId { get; }
}
