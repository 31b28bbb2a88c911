/*
 * Immutable record of one monitor check's result, with nullable per-phase timings and optional
 * schema validation outcome and drift count.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record MonitorCheckDto(
    Guid Id,
    DateTime ExecutedAt,
    int? StatusCode,
    bool IsSuccess,
    string? ErrorMessage,
    long ResponseTimeMs,
    long? DnsMs,
    long? ConnectMs,
    long? TlsMs,
    long? FirstByteMs,
    long? DownloadMs,
    string? ResponseBodyHash,
    bool? SchemaValidationPassed,
    int? SchemaDriftCount);
