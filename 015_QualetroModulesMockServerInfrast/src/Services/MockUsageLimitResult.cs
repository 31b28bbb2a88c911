namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Outcome of the monthly quota check for an organization's mock requests.
/// </summary>
public record MockUsageLimitResult(bool IsAllowed, long CurrentUsage, long MonthlyLimit);
