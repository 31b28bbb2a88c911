using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Qualetro.Mcp.Cli.Hosting;
using Qualetro.Modules.Billing.Application.Commands.BuyTopUpCredits;
using Qualetro.Modules.Billing.Application.Commands.CancelPendingPlanChange;
using Qualetro.Modules.Billing.Application.Commands.CancelSubscription;
using Qualetro.Modules.Billing.Application.Commands.ChangePlan;
using Qualetro.Modules.Billing.Application.Commands.CreateBillingPortalSession;
using Qualetro.Modules.Billing.Application.Commands.CreateCheckoutSession;
using Qualetro.Modules.Billing.Application.Commands.GrantCredits;
using Qualetro.Modules.Billing.Application.Commands.RemoveTaxId;
using Qualetro.Modules.Billing.Application.Commands.RetryAddressSync;
using Qualetro.Modules.Billing.Application.Commands.SetTaxId;
using Qualetro.Modules.Billing.Application.Commands.StartTrial;
using Qualetro.Modules.Billing.Application.Commands.UpdateBillingAddress;
using Qualetro.Modules.Billing.Application.Commands.UpdateInvoiceEmailSettings;
using Qualetro.Modules.Billing.Application.Commands.UpdateSeatCount;
using Qualetro.Modules.Billing.Application.Queries;
using Qualetro.Modules.Billing.Application.Queries.GetInvoiceEmailSettings;
using Qualetro.Modules.Billing.Application.Queries.PreviewPlanChange;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Exceptions;
using Xunit;

namespace Qualetro.Tests;

/// <summary>
/// Billing's requests that no tool sends, through the program's mediator as the seeded owner: the
/// billing stand-in answers as for an organization that never paid.
/// </summary>
[Collection(ProgramHost.Collection)]
public class BillingStandInTests(ProgramHost host)
{
    private long Org => host.OrganizationId;

    /// <summary>Sends a request with or without a result, as the host's caller.</summary>
    private async Task Send(object request)
    {
        DirectModeCaller.SignIn(host.Services, host.Principal);
        using var scope = host.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<IMediator>().Send(request);
    }

    [Fact]
    public async Task Reads_answer_no_billing_account_and_the_preview_follows_the_plan_order()
    {
        host.PutOnPaidPlan(PlanTier.Free);
        var address = await host.Send(new GetBillingAddressQuery(Org));
        Assert.Null(address.AddressLine1);
        Assert.Null(address.Country);
        Assert.Empty((await host.Send(new GetInvoicesQuery(Org))).Invoices);
        Assert.Null(await host.Send(new GetTaxIdQuery(Org)));
        var email = await host.Send(new GetInvoiceEmailSettingsQuery(Org));
        Assert.True(email.Enabled);
        Assert.Empty(email.CcEmails);

        var upgrade = await host.Send(new PreviewPlanChangeQuery(Org, PlanTier.Pro, BillingInterval.Monthly));
        Assert.True(upgrade.IsImmediate);
        Assert.Equal((0, 1, PlanTier.Pro), (upgrade.AmountDueNow, upgrade.SeatCount, upgrade.NewPlanTier));
        Assert.Equal(25, (await host.Send(new PreviewPlanChangeQuery(Org, PlanTier.Enterprise, BillingInterval.Annual))).SeatCount);
        var same = await host.Send(new PreviewPlanChangeQuery(Org, PlanTier.Free, BillingInterval.Monthly, 3));
        Assert.False(same.IsImmediate);
        Assert.Equal(3, same.SeatCount);
    }

    [Fact]
    public async Task Commands_that_charge_or_change_the_plan_are_refused_and_the_account_ones_find_no_account()
    {
        host.PutOnPaidPlan(PlanTier.Free);
        object[] charging =
        [
            new BuyTopUpCreditsCommand(Org, 100, "https://example.com/ok", "https://example.com/cancel"),
            new CreateCheckoutSessionCommand(Org, PlanTier.Pro, BillingInterval.Monthly, 1, "https://example.com/ok", "https://example.com/cancel"),
            new ChangePlanCommand(Org, PlanTier.Pro, BillingInterval.Annual),
            new UpdateSeatCountCommand(Org, 5),
            new StartTrialCommand(Org, PlanTier.Pro),
        ];
        foreach (var command in charging)
        {
            var refused = await Assert.ThrowsAsync<PaymentRequiredException>(() => Send(command));
            Assert.Contains("takes no payments", refused.Message);
        }
        // Granting credits is for the app's own admins: the organization's owner is refused first.
        await Assert.ThrowsAsync<ForbiddenException>(() => Send(new GrantCreditsCommand(Org, CreditSource.LifetimeGrant, 10, null)));

        object[] account =
        [
            new CancelSubscriptionCommand(Org),
            new CancelPendingPlanChangeCommand(Org),
            new CreateBillingPortalSessionCommand(Org, "https://example.com/back"),
            new UpdateBillingAddressCommand(Org, "Acme", "1 Main St", null, "Springfield", null, "12345", "US"),
            new RetryAddressSyncCommand(Org),
            new SetTaxIdCommand(Org, "eu_vat", "DE123456789"),
            new RemoveTaxIdCommand(Org),
            new UpdateInvoiceEmailSettingsCommand(Org, false, ["billing@example.com"]),
        ];
        foreach (var command in account)
            await Assert.ThrowsAsync<NotFoundException>(() => Send(command));
    }
}
