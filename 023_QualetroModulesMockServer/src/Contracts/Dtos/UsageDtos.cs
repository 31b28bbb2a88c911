/*
 * Immutable records carry mock-server usage: current use against a limit, monthly history, and a
 * per-project breakdown that nests daily counts; nullable analysis is off here.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

/// <summary>
/// IsUnlimited is its own flag beside Limit, and Used is a long while Limit is an int.
/// </summary>
public record MockUsageCurrentDto(long Used, int Limit, bool IsUnlimited, double Percentage, DateTimeOffset ResetsAt, string Tier);
public record MockUsageHistoryDto(IReadOnlyList<MockUsageMonthDto> Months);
public record MockUsageMonthDto(int Year, int Month, long RequestCount);
public record MockUsageBreakdownDto(long TotalUsed, int Limit, bool IsUnlimited, IReadOnlyList<MockUsageProjectBreakdownDto> Projects);
/// <summary>
/// DailyTrend holds this project's counts per calendar date.
/// </summary>
public record MockUsageProjectBreakdownDto(Guid ProjectPublicId, string ProjectName, long RequestCount, double Percentage, IReadOnlyList<MockUsageDailyCountDto> DailyTrend);
public record MockUsageDailyCountDto(DateOnly Date, long RequestCount);
