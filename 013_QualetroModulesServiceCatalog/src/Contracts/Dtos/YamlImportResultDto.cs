namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>
/// Result of a YAML spec import: the number of imported, updated and skipped
/// specs, and one entry in <see cref="Errors"/> per problem found.
/// </summary>
public record YamlImportResultDto(
    int Imported,
    int Updated,
    int Skipped,
    IReadOnlyList<string> Errors);
