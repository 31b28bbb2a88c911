using Qualetro.Modules.Testing.Domain.Enums;

namespace Qualetro.Modules.Testing.Infrastructure.Services.Fixtures;

/// <summary>
/// Returns the per-org fixture cap for a given owner subtree (test case/suite/
/// scenario or seed) from <c>ResourceLimitDefinition.MaxFixturesPerTestSeed</c>.
/// Falls back to the 3-per-subtree system default when the org has no active plan.
///
/// Used by <see cref="Qualetro.Modules.Testing.Application.Services.FixtureService"/>
/// preflight per-request and
/// <see cref="Qualetro.Modules.Testing.Application.Services.FixtureCommitService"/>
/// at commit time — defence against the cap changing mid-wizard.
/// </summary>
public interface IFixtureLimitService
{
    /// <summary>
    /// Checked again at commit time as well as at preflight, because the plan limit may change
    /// between the two calls.
    /// </summary>
    Task<int> GetMaxFixturesAsync(
        long organizationId,
        FixtureOwnerType ownerType,
        CancellationToken cancellationToken);
}
