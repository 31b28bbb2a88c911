/*
 * Describes usage under a plan tier as a list of categories, each with current and maximum counts
 * and an unlimited flag.
 */
using Qualetro.Modules.Billing.Domain.Enums;

namespace Qualetro.Modules.Billing.Contracts.Dtos;

public record UsageCategoryDto(
    string Category,
    int Current,
    int Max,
    bool IsUnlimited
);

public record UsageResultDto(
    PlanTier PlanTier,
    IReadOnlyList<UsageCategoryDto> Categories
);
