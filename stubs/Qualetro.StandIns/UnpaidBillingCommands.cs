// Stand-in for the billing commands' handlers (Billing.Infrastructure with Stripe has no part here),
// answering as the unpaid installation of UnpaidBillingModule: it takes no payments, so whatever
// would charge, start a trial, change the plan or the seats, or grant credits is refused with
// PaymentRequiredException, and an organization that never paid has no billing account (it is
// opened by the first checkout) and no subscription, so the requests on them answer not found.
// The permission attributes of the requests run before these handlers, in the program's pipeline.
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
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Stubs.Billing;

/// <summary>The refusals of the unpaid billing service.</summary>
internal static class Unpaid
{
    public static PaymentRequiredException Refused(string what) =>
        new($"{what}: this installation's billing service takes no payments, so the organization stays on the Free plan.");

    public static NotFoundException NoBillingAccount() =>
        new("The organization has no billing account: one is opened by the first checkout, which this installation's billing service does not take.", "BILLING_ACCOUNT_NOT_FOUND");

    public static NotFoundException NoSubscription() =>
        new("The organization has no subscription: it is on the Free plan.", "SUBSCRIPTION_NOT_FOUND");
}

public class BuyTopUpCreditsCommandHandler : ICommandHandler<BuyTopUpCreditsCommand, BuyTopUpCreditsResult>
{
    public Task<BuyTopUpCreditsResult> Handle(BuyTopUpCreditsCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.Refused("Credits can't be bought");
}

public class CreateCheckoutSessionCommandHandler : ICommandHandler<CreateCheckoutSessionCommand, CreateCheckoutSessionResult>
{
    public Task<CreateCheckoutSessionResult> Handle(CreateCheckoutSessionCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.Refused($"The {request.PlanTier} plan can't be bought");
}

public class ChangePlanCommandHandler : ICommandHandler<ChangePlanCommand>
{
    public Task Handle(ChangePlanCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.Refused($"The plan can't be changed to {request.NewPlanTier}");
}

public class UpdateSeatCountCommandHandler : ICommandHandler<UpdateSeatCountCommand>
{
    public Task Handle(UpdateSeatCountCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.Refused("The seat count can't be changed");
}

public class StartTrialCommandHandler : ICommandHandler<StartTrialCommand, StartTrialResult>
{
    public Task<StartTrialResult> Handle(StartTrialCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.Refused($"A {request.TrialTier} trial can't be started");
}

public class GrantCreditsCommandHandler : ICommandHandler<GrantCreditsCommand, GrantCreditsResult>
{
    public Task<GrantCreditsResult> Handle(GrantCreditsCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.Refused("Credits can't be granted");
}

public class CancelSubscriptionCommandHandler : ICommandHandler<CancelSubscriptionCommand>
{
    public Task Handle(CancelSubscriptionCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.NoSubscription();
}

public class CancelPendingPlanChangeCommandHandler : ICommandHandler<CancelPendingPlanChangeCommand>
{
    public Task Handle(CancelPendingPlanChangeCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.NoSubscription();
}

public class CreateBillingPortalSessionCommandHandler : ICommandHandler<CreateBillingPortalSessionCommand, CreateBillingPortalSessionResult>
{
    public Task<CreateBillingPortalSessionResult> Handle(CreateBillingPortalSessionCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.NoBillingAccount();
}

public class UpdateBillingAddressCommandHandler : ICommandHandler<UpdateBillingAddressCommand, BillingAddressDto>
{
    public Task<BillingAddressDto> Handle(UpdateBillingAddressCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.NoBillingAccount();
}

public class RetryAddressSyncCommandHandler : ICommandHandler<RetryAddressSyncCommand, BillingAddressDto>
{
    public Task<BillingAddressDto> Handle(RetryAddressSyncCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.NoBillingAccount();
}

public class SetTaxIdCommandHandler : ICommandHandler<SetTaxIdCommand, TaxIdDto>
{
    public Task<TaxIdDto> Handle(SetTaxIdCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.NoBillingAccount();
}

public class RemoveTaxIdCommandHandler : ICommandHandler<RemoveTaxIdCommand>
{
    public Task Handle(RemoveTaxIdCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.NoBillingAccount();
}

public class UpdateInvoiceEmailSettingsCommandHandler : ICommandHandler<UpdateInvoiceEmailSettingsCommand, InvoiceEmailSettingsDto>
{
    public Task<InvoiceEmailSettingsDto> Handle(UpdateInvoiceEmailSettingsCommand request, CancellationToken cancellationToken) =>
        throw Unpaid.NoBillingAccount();
}
