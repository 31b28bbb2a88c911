using System.Threading;

namespace Qualetro.Shared.Tenancy;

/// <summary>
/// Ambient async-local switch that disables the per-request OrganizationId global query
/// filter for unscoped cross-tenant reads. Default is off.
/// </summary>
public static class TenantFilterSuppression
{
    /// <summary>
    /// AsyncLocal flows into awaited continuations and child tasks, but a value set inside a child
    /// does not flow back to the caller.
    /// </summary>
    private static readonly AsyncLocal<bool> Suppressed = new AsyncLocal<bool>();

    public static bool IsSuppressed => Suppressed.Value;

    /// <summary>
    /// Scopes nest: disposing restores the value seen before this call, not false, so an inner
    /// scope ending inside an outer one keeps suppression on.
    /// </summary>
    public static IDisposable Suppress()
    {
        bool previous = Suppressed.Value;
        Suppressed.Value = true;
        return new SuppressionScope(previous);
    }

    private sealed class SuppressionScope : IDisposable
    {
        private readonly bool _previous;

        public SuppressionScope(bool previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            Suppressed.Value = _previous;
        }
    }
}
