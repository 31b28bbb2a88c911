// Stand-in for the billing queries' handlers (Billing.Infrastructure with Stripe has no part here),
// answering as the unpaid installation of UnpaidBillingModule: no subscription or trial, the Free
// plan's limits against the organization's real counts (from the modules' own facades), the Free
// plan's monthly AI credits with nothing consumed, since no credit ledger is kept here. An
// organization that never paid has no billing account: no address, tax id or invoices.
using Qualetro.Modules.Billing.Application.Queries;
using Qualetro.Modules.Billing.Application.Queries.GetInvoiceEmailSettings;
using Qualetro.Modules.Billing.Application.Queries.PreviewPlanChange;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Modules.Billing.Domain.Constants;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Billing.Domain.Services;
using Qualetro.Modules.Billing.Domain.ValueObjects;
using Qualetro.Modules.Documentation.Contracts;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Monitoring.Contracts;
using Qualetro.Modules.Notifications.Contracts;
using Qualetro.Modules.Projects.Contracts;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Regions;

namespace Qualetro.Stubs.Billing;

/// <summary>get_subscription: the facade's subscription (none when unpaid).</summary>
public class GetSubscriptionQueryHandler(IBillingModule billing) : IQueryHandler<GetSubscriptionQuery, SubscriptionDto>
{
    public async Task<SubscriptionDto> Handle(GetSubscriptionQuery request, CancellationToken cancellationToken) =>
        (await billing.GetSubscriptionAsync(request.OrganizationId, cancellationToken))!;
}

/// <summary>get_trial: the facade's active trial (none when unpaid).</summary>
public class GetTrialQueryHandler(IBillingModule billing) : IQueryHandler<GetTrialQuery, TrialDto>
{
    public async Task<TrialDto> Handle(GetTrialQuery request, CancellationToken cancellationToken) =>
        (await billing.GetActiveTrialAsync(request.OrganizationId, cancellationToken))!;
}

/// <summary>get_usage_limits: each organization-wide count that a module reports, against the current plan.</summary>
public class GetUsageQueryHandler(
    IBillingModule billing,
    IProjectsModule projects,
    IIdentityModule identity,
    IMonitoringModule monitoring,
    INotificationsModule notifications,
    IDocumentationModule documentation) : IQueryHandler<GetUsageQuery, UsageResultDto>
{
    public async Task<UsageResultDto> Handle(GetUsageQuery request, CancellationToken cancellationToken)
    {
        var org = request.OrganizationId;
        var plan = await billing.GetEffectiveTierAsync(org, cancellationToken);
        var counts = new (string Type, Func<Task<int>> Count)[]
        {
            (LimitType.Projects, () => projects.GetProjectCountAsync(org, cancellationToken)),
            (LimitType.Users, () => identity.GetMemberCountAsync(org, cancellationToken)),
            (LimitType.Teams, () => identity.GetTeamCountAsync(org, cancellationToken)),
            (LimitType.Monitors, () => monitoring.GetMonitorCountAsync(org, cancellationToken)),
            (LimitType.Webhooks, () => notifications.GetWebhookCountAsync(org, cancellationToken)),
            (LimitType.CustomPages, () => documentation.GetCustomPageCountAsync(org, cancellationToken)),
            (LimitType.CustomDomains, () => documentation.GetCustomDomainCountAsync(org, cancellationToken)),
        };
        var categories = new List<UsageCategoryDto>();
        foreach (var (type, count) in counts)
        {
            var max = LimitType.GetMaxForType(plan.Limits, type);
            categories.Add(new UsageCategoryDto(type, await count(), max, max == int.MaxValue));
        }
        return new UsageResultDto(plan.Tier, categories);
    }
}

/// <summary>get_credit_balance: the plan's monthly credits, none consumed (no ledger here).</summary>
public class GetCreditBalanceQueryHandler(IBillingModule billing) : IQueryHandler<GetCreditBalanceQuery, CreditBalanceDto>
{
    public async Task<CreditBalanceDto> Handle(GetCreditBalanceQuery request, CancellationToken cancellationToken)
    {
        var plan = await billing.GetEffectiveTierAsync(request.OrganizationId, cancellationToken);
        var included = plan.Limits.MaxAiCreditsPerMonth;
        var now = DateTime.UtcNow;
        var resetAt = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
        return new CreditBalanceDto(included, 0, 0, 0, 0, 0, 0, included, included, resetAt, plan.Tier, 0m, 0m, 0, 0, 0, 0);
    }
}

/// <summary>get_credit_balance with history: no credit transactions are recorded here.</summary>
public class GetCreditHistoryQueryHandler : IQueryHandler<GetCreditHistoryQuery, CreditHistoryDto>
{
    public Task<CreditHistoryDto> Handle(GetCreditHistoryQuery request, CancellationToken cancellationToken) =>
        Task.FromResult(new CreditHistoryDto([], [], [], [], 0, request.Page, request.PageSize));
}

/// <summary>The billing address: none was ever given, as no billing account was opened.</summary>
public class GetBillingAddressQueryHandler : IQueryHandler<GetBillingAddressQuery, BillingAddressDto>
{
    public Task<BillingAddressDto> Handle(GetBillingAddressQuery request, CancellationToken cancellationToken) =>
        Task.FromResult(new BillingAddressDto(null, null, null, null, null, null, null, StripeSyncStatus.Synced, null, null));
}

/// <summary>Invoice e-mails: a billing account's defaults (sent, no copies), with no billing e-mail yet.</summary>
public class GetInvoiceEmailSettingsQueryHandler : IQueryHandler<GetInvoiceEmailSettingsQuery, InvoiceEmailSettingsDto>
{
    public Task<InvoiceEmailSettingsDto> Handle(GetInvoiceEmailSettingsQuery request, CancellationToken cancellationToken) =>
        Task.FromResult(new InvoiceEmailSettingsDto(null, true, []));
}

/// <summary>Invoices: none, as nothing was ever billed.</summary>
public class GetInvoicesQueryHandler : IQueryHandler<GetInvoicesQuery, InvoicesResultDto>
{
    public Task<InvoicesResultDto> Handle(GetInvoicesQuery request, CancellationToken cancellationToken) =>
        Task.FromResult(new InvoicesResultDto([]));
}

/// <summary>The tax id: none (no billing account).</summary>
public class GetTaxIdQueryHandler : IQueryHandler<GetTaxIdQuery, TaxIdDto>
{
    public Task<TaxIdDto> Handle(GetTaxIdQuery request, CancellationToken cancellationToken) =>
        Task.FromResult<TaxIdDto>(null!);
}

/// <summary>
/// A plan change previewed against the current plan (the Free plan when unpaid): Billing's own
/// classifier, on the tiers that PlanLimits orders, says whether it is an upgrade (in force at once)
/// or not; nothing is charged, as this billing service takes no payments. Enterprise counts at
/// least its minimum seats.
/// </summary>
public class PreviewPlanChangeQueryHandler(IBillingModule billing, IIdentityModule identity, IRegionContext region)
    : IQueryHandler<PreviewPlanChangeQuery, PreviewPlanChangeDto>
{
    public async Task<PreviewPlanChangeDto> Handle(PreviewPlanChangeQuery request, CancellationToken cancellationToken)
    {
        var current = await billing.GetEffectiveTierAsync(request.OrganizationId, cancellationToken);
        var direction = PlanChangeClassifier.Classify(current.Tier, BillingInterval.Monthly, request.NewPlanTier, request.NewBillingInterval);
        var seats = request.NewSeatCount ?? await identity.GetMemberCountAsync(request.OrganizationId, cancellationToken);
        if (request.NewPlanTier == PlanTier.Enterprise)
            seats = Math.Max(seats, BillingConstants.EnterpriseMinimumSeats);
        var immediate = direction == PlanChangeDirection.Upgrade;
        return new PreviewPlanChangeDto(0, 0, RegionCurrency.ForRegion(region.CurrentRegion), immediate,
            immediate ? DateTime.UtcNow : null, seats, request.NewPlanTier, request.NewBillingInterval);
    }
}
