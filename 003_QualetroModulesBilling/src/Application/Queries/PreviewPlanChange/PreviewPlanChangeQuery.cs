/*
 * Describes a prospective plan tier and billing interval for one organization, with an optional
 * seat count, and yields a PreviewPlanChangeDto.
 */
using Qualetro.Modules.Billing.Contracts.Dtos;
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Billing.Application.Queries.PreviewPlanChange;

[RequirePermission("billing:manage")]
public record PreviewPlanChangeQuery(
    long OrganizationId,
    PlanTier NewPlanTier,
    BillingInterval NewBillingInterval,
    int? NewSeatCount = null
) : IQuery<PreviewPlanChangeDto>;
