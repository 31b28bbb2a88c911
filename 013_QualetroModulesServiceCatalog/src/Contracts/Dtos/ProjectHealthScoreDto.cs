/*
 * Pairs a project's public identifier with its architecture health score and the findings behind
 * it.
 */
namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

public record ProjectHealthScoreDto(
    Guid ProjectPublicId,
    int ArchitectureHealthScore,
    IReadOnlyList<ArchitectureFindingDto> Findings);
