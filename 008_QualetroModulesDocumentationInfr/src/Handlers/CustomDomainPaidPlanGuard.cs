/*
 * Blocks custom-domain operations for organizations whose current billing plan allows no custom
 * domains. It asks the billing module for the plan and throws a payment-required error when the
 * plan's custom domain limit is zero.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Billing.Contracts;
using Microsoft.Extensions.Options;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

internal static class CustomDomainPaidPlanGuard
{
    public static async Task EnsurePaidPlanAsync(
        IBillingModule billing,
        long organizationId,
        CancellationToken cancellationToken)
    {
        var plan = await billing.GetCurrentPlanAsync(organizationId, cancellationToken);
        // Only a limit of exactly zero blocks here. The error's details tell callers which tier to
        // upgrade to.
        if (plan.Limits.MaxCustomDomains == 0)
        {
            throw new PaymentRequiredException(
                "Custom domains require a paid Pro plan.",
                "CUSTOM_DOMAIN_REQUIRES_PAID_PLAN",
                new Dictionary<string, object?>
                {
                    ["requiredTier"] = "Pro",
                    ["upgradeRequired"] = true
                });
        }
    }
}
