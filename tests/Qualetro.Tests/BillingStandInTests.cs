using Qualetro.Modules.Billing.Application.Commands.GrantCredits;
using Qualetro.Modules.Billing.Application.Queries.PreviewPlanChange;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Exceptions;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Billing's requests that no tool sends, through the program's mediator as the seeded owner: the
/// program's own code in front of the billing stand-in.
/// </summary>
[Collection(ProgramHost.Collection)]
public class BillingStandInTests(ProgramHost host)
{
    private long Org => host.OrganizationId;

    [Fact]
    public async Task The_preview_classifies_the_change_for_the_members_and_granting_credits_is_refused_to_the_owner()
    {
        host.PutOnPaidPlan(PlanTier.Free);
        var upgrade = await host.Send(new PreviewPlanChangeQuery(Org, PlanTier.Pro, BillingInterval.Monthly));
        Assert.Equal((true, 1, PlanTier.Pro), (upgrade.IsImmediate, upgrade.SeatCount, upgrade.NewPlanTier));
        Assert.False((await host.Send(new PreviewPlanChangeQuery(Org, PlanTier.Free, BillingInterval.Monthly))).IsImmediate);
        // Granting credits is for the app's own admins: the permission pipeline refuses the organization's owner.
        await Assert.ThrowsAsync<ForbiddenException>(() => host.Send(new GrantCreditsCommand(Org, CreditSource.LifetimeGrant, 10, null)));
    }
}
