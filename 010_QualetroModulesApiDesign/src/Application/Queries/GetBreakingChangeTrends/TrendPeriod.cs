using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetBreakingChangeTrends;

/// <summary>
/// Look-back window for the breaking-change trend rollup.
/// </summary>
public enum TrendPeriod
{
    /// <summary>
    /// Each member's value is the window length in days, so a cast gives the day count, e.g.
    /// ThirtyDays is 30.
    /// </summary>
    SevenDays = 7,
    ThirtyDays = 30,
    NinetyDays = 90,
}
