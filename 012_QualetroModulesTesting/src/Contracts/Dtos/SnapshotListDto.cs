/*
 * Pairs a read-only list of snapshot records with a TotalCount held separately from Items.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record SnapshotListDto(IReadOnlyList<SnapshotDto> Items, int TotalCount);
