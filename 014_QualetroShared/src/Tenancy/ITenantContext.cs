namespace Qualetro.Shared.Tenancy;

/// <summary>
/// The organization the current request or job acts for.
/// </summary>
public interface ITenantContext
{
    long? CurrentOrganizationId { get; }
    Guid? CurrentOrganizationPublicId { get; }
}
