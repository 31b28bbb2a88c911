using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Domain.Enums;
using Qualetro.Modules.Documentation.Infrastructure.Data;

namespace Qualetro.Modules.Documentation.Infrastructure.Jobs;

/// <summary>
/// Recurring cleanup of custom-domain state that the request path can leave behind.
///
/// <para>
/// Two failure modes are recovered here:
/// </para>
/// <list type="bullet">
///   <item>
///     <description>
///     <b>Abandoned claims.</b> Claiming a domain saves it on the documentation
///     before verification. Claims that stay unverified too long are released
///     so they do not lock the domain for everyone else.
///     </description>
///   </item>
///   <item>
///     <description>
///     <b>Stuck SSL provisioning.</b> A domain that stays in SSL provisioning
///     too long is marked as failed so the user can retry from the panel.
///     </description>
///   </item>
/// </list>
/// </summary>
[AutomaticRetry(Attempts = 2)]
public sealed class CustomDomainReaperJob(
    DocumentationDbContext dbContext,
    ILogger<CustomDomainReaperJob> logger)
{
    /// <summary>
    /// How long an unverified claim is allowed to sit before being released.
    /// </summary>
    private static readonly TimeSpan UnverifiedClaimTtl = TimeSpan.FromDays(7);

    /// <summary>
    /// Upper bound on how long a domain may stay in ProvisioningSsl
    /// before it is marked as failed.
    /// </summary>
    private static readonly TimeSpan SslProvisioningTimeout = TimeSpan.FromHours(24);

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        logger.LogInformation("Starting custom-domain reaper job");

        // One timestamp drives both cutoffs so the two queries judge age against the same instant.
        var now = DateTime.UtcNow;
        var claimCutoff = now - UnverifiedClaimTtl;
        var provisioningCutoff = now - SslProvisioningTimeout;

        // Claims with no claim time are never released, because the null check excludes them
        // rather than treating them as infinitely old.
        var staleClaims = await dbContext.Documentations
            .Where(d => d.CustomDomain != null
                        && !d.CustomDomainVerified
                        && d.CustomDomainClaimedAt != null
                        && d.CustomDomainClaimedAt < claimCutoff
                        && !d.IsDeleted)
            .ToListAsync(cancellationToken);

        foreach (var doc in staleClaims)
        {
            logger.LogInformation(
                "Releasing unverified custom-domain claim '{Domain}' (Documentation {DocId}, claimed {ClaimedAt:u})",
                doc.CustomDomain, doc.PublicId, doc.CustomDomainClaimedAt);

            // Changes are only tracked here; nothing is persisted until the single SaveChanges
            // below.
            doc.RemoveCustomDomain();
            doc.SetModified();
        }

        // A domain may appear in both lists if it is unverified, stale and provisioning; the
        // second query loads it again after it was modified above.
        var stuckProvisioning = await dbContext.Documentations
            .Where(d => d.CustomDomainStatus == CustomDomainStatus.ProvisioningSsl
                        && d.SslProvisioningStartedAt != null
                        && d.SslProvisioningStartedAt < provisioningCutoff
                        && !d.IsDeleted)
            .ToListAsync(cancellationToken);

        foreach (var doc in stuckProvisioning)
        {
            logger.LogWarning(
                "Failing custom domain '{Domain}' stuck in SSL provisioning since {StartedAt:u} (Documentation {DocId})",
                doc.CustomDomain, doc.SslProvisioningStartedAt, doc.PublicId);

            doc.FailCustomDomain("SSL provisioning timed out. Retry verification.");
            doc.SetModified();
        }

        // Skipping SaveChanges when both lists are empty avoids a needless round trip and logs a
        // distinct no-op message.
        if (staleClaims.Count == 0 && stuckProvisioning.Count == 0)
        {
            logger.LogInformation("No stale custom-domain state found");
            return;
        }

        // Both sets of changes commit together, so a failure here discards the releases and the
        // failures alike and a retry starts from the same state.
        await dbContext.SaveChangesAsync(cancellationToken);
        logger.LogInformation(
            "Custom-domain reaper released {ClaimCount} unverified claim(s), failed {StuckCount} stuck provisioning domain(s)",
            staleClaims.Count, stuckProvisioning.Count);
    }
}
