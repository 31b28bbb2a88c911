using System.Threading;

namespace Qualetro.Shared.Tenancy;

/// <summary>
/// Ambient async-local org id for contexts without a tenant context — hosted services,
/// background jobs — that must tag rows for a specific organization.
/// </summary>
public static class TenantStampContext
{
    /// <summary>
    /// A null value means no stamp is in effect.
    /// </summary>
    private static readonly AsyncLocal<long?> Organization = new AsyncLocal<long?>();

    public static long? CurrentOrganizationId => Organization.Value;

    /// <summary>
    /// Disposing restores the previous organization, so nested scopes for different organizations
    /// unwind in LIFO order.
    /// </summary>
    public static IDisposable For(long organizationId)
    {
        long? previous = Organization.Value;
        Organization.Value = organizationId;
        return new StampScope(previous);
    }

    private sealed class StampScope : IDisposable
    {
        private readonly long? _previous;

        public StampScope(long? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            Organization.Value = _previous;
        }
    }
}
