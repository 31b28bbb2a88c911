/*
 * Pairs a plan tier with the limits value object that goes with it.
 */
using Qualetro.Modules.Billing.Domain.Enums;
using Qualetro.Modules.Billing.Domain.ValueObjects;

namespace Qualetro.Modules.Billing.Contracts.Dtos;

public record PlanDto(PlanTier Tier, PlanLimits Limits);
