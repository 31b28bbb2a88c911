using Qualetro.Modules.Security.Contracts.Dtos;

namespace Qualetro.Modules.Security.Application.Queries.GetScanRuns;

/// <summary>Paginated scan run results.</summary>
public record ScanRunListDto(
    IReadOnlyList<ScanRunDto> Items,
    int                       TotalCount,
    int                       Page,
    int                       PageSize);
