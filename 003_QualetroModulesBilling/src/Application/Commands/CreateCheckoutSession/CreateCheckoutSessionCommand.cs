/*
 * Command to start a checkout for a plan tier, billing interval and seat count, with success and
 * cancel URLs; it requires a verified email as well as billing:manage.
 */
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.CreateCheckoutSession;

[RequireVerifiedEmail]
[RequirePermission("billing:manage")]
public record CreateCheckoutSessionCommand(
    long OrganizationId,
    PlanTier PlanTier,
    BillingInterval BillingInterval,
    int SeatCount,
    string SuccessUrl,
    string CancelUrl) : ICommand<CreateCheckoutSessionResult>;

public record CreateCheckoutSessionResult(string CheckoutUrl);
