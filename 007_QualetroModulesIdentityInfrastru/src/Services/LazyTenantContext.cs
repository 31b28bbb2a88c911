using Microsoft.Extensions.DependencyInjection;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.Tenancy;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

/// <summary>
/// Thin forwarder from the open <see cref="ITenantContext"/> to the
/// identity-specific <see cref="ICurrentUserService"/>. Resolved lazily
/// so the per-request <see cref="ICurrentUserService"/> is only obtained
/// when the context is actually consulted.
/// </summary>
public sealed class LazyTenantContext : ITenantContext
{
    /// <summary>
    /// Scoped provider of the current request; holding it lets the user service be resolved on
    /// first read rather than at construction.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private ICurrentUserService? _inner;

    public LazyTenantContext(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolves once per instance and reuses the result, so both properties read the same user
    /// service.
    /// </summary>
    private ICurrentUserService Inner => _inner ??=
        _serviceProvider.GetRequiredService<ICurrentUserService>();

    public long? CurrentOrganizationId => Inner.CurrentOrganizationId;

    /// <summary>
    /// The organization's public id, forwarded from the downstream
    /// <see cref="ICurrentUserService"/>.
    /// </summary>
    public Guid? CurrentOrganizationPublicId => Inner.CurrentOrganizationPublicId;
}
