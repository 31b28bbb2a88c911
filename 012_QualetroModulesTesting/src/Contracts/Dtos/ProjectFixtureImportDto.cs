/*
 * Describes a fixture imported into a project under an alias, plus a wrapper that lists several
 * imports.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record ProjectFixtureImportDto(
    Guid Id,
    Guid FixtureId,
    string Name,
    string Alias,
    int EntryCount,
    DateTime ImportedAt);
    
public record ProjectFixtureImportListDto(
    IReadOnlyList<ProjectFixtureImportDto> Items);
