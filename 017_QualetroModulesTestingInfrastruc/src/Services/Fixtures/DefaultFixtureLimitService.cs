using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Resolves the fixture quota from the org's effective billing tier via
/// <see cref="IBillingModule.GetEffectiveTierAsync"/>. Currently tier-based
/// only. The <paramref name="ownerType"/> parameter is accepted but unused
/// because the tier limits don't differentiate Chain vs Seed quotas.
/// </summary>
public sealed class DefaultFixtureLimitService : IFixtureLimitService
{
    private readonly IBillingModule _billing;

    public DefaultFixtureLimitService(IBillingModule billing)
    {
        _billing = billing;
    }

    /// <summary>
    /// Returns the per-owner limit from the tier, so Chain and Seed owners in the same organisation
    /// get the same number.
    /// </summary>
    public async Task<int> GetMaxFixturesAsync(
        long organizationId,
        FixtureOwnerType ownerType,
        CancellationToken cancellationToken)
    {
        // Any exception from the billing call propagates; no default quota is substituted.
        var entitlement = await _billing.GetEffectiveTierAsync(organizationId, cancellationToken);
        return entitlement.Limits.MaxFixturesPerOwner;
    }
}
