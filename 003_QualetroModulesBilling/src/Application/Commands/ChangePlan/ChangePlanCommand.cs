/*
 * Requests a new plan tier and billing interval for an organization; NewSeatCount defaults to null
 * when omitted.
 */
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Commands.ChangePlan;

[RequirePermission("billing:manage")]
public record ChangePlanCommand(
    long OrganizationId,
    PlanTier NewPlanTier,
    BillingInterval NewBillingInterval,
    int? NewSeatCount = null) : ICommand;
