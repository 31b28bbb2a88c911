/*
 * Records for one fixture version's raw and JSON content, plus a list wrapping several versions.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

using Qualetro.Modules.Testing.Domain.Enums;

public record FixtureVersionDto(
    int VersionNumber,
    FixtureFormat Format,
    string ContentRaw,
    string ContentJson,
    DateTime CreatedAt,
    Guid? CreatedBy);

public record FixtureVersionListDto(IReadOnlyList<FixtureVersionDto> Items);
