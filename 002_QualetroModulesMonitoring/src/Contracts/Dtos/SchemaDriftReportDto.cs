/*
 * Schema drift summary for one monitor: entries plus validated, passed and failed check counts.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record SchemaDriftReportDto(Guid MonitorId, IReadOnlyList<SchemaDriftReportEntryDto> Entries, int TotalChecksWithValidation, int PassedCount, int FailedCount);
