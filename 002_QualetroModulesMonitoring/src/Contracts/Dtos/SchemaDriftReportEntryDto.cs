/*
 * Immutable record for one check run, holding its pass flag, its error, warning and info counts,
 * and its drift items.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

public record SchemaDriftReportEntryDto(
    Guid CheckId,
    DateTime ExecutedAt,
    bool Passed,
    int ErrorCount,
    int WarningCount,
    int InfoCount,
    IReadOnlyList<SchemaDriftItemDto> DriftItems);
