namespace Qualetro.Modules.Billing.Contracts.Dtos;

using Qualetro.Modules.Billing.Domain.Enums;

/// <summary>
/// Represents a billing address together with its Stripe sync state.
/// </summary>
public record BillingAddressDto(
    string? CompanyName,
    string? AddressLine1,
    string? AddressLine2,
    string? City,
    string? State,
    string? PostalCode,
    string? Country,
    StripeSyncStatus SyncStatus,
    DateTime? SyncedAt,
    string? SyncError);

/// <summary>
/// Represents a credit transaction.
/// </summary>
public record CreditTransactionDto(
    Guid Id,
    Guid? UserId,
    string FeatureId,
    int CreditsUsed,
    CreditSource Source,
    DateTime CreatedAt);

/// <summary>
/// Represents a single day aggregation of credits.
/// </summary>
public record DailyAggregationDto(
    DateTime Date,
    int CreditsUsed);

/// <summary>
/// Represents a breakdown of credits used per feature.
/// </summary>
public record FeatureBreakdownDto(
    string FeatureId,
    int TotalCredits,
    int TransactionCount);

/// <summary>
/// Represents paginated credit history with aggregation.
/// </summary>
public record CreditHistoryDto(
    IReadOnlyList<CreditTransactionDto> Transactions,
    IReadOnlyList<DailyAggregationDto> DailyAggregation,
    IReadOnlyList<FeatureBreakdownDto> PerFeatureBreakdown,
    IReadOnlyList<TopUserDto> TopUsers,
    int TotalTransactions,
    int Page,
    int PageSize);
