/*
 * Carries fixture items together with a separate total count.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record FixtureListDto(
    IReadOnlyList<FixtureDto> Items,
    int TotalCount);
