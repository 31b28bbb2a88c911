namespace Qualetro.Shared.CQRS;

/// <summary>
/// Returned by any command that participates in concurrency control,
/// providing the new RowVersion token for optimistic concurrency checks.
/// </summary>
public record ConcurrencyResult(byte[] RowVersion);
