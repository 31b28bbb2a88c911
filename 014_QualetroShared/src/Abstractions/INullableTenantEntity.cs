namespace Qualetro.Shared.Abstractions;

/// <summary>
/// An entity that belongs to one organization or, with a null <see cref="OrganizationId"/>, to all.
/// </summary>
public interface INullableTenantEntity
{
    long? OrganizationId { get; }
}
