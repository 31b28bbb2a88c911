/*
 * Pairs spec and version ids and names with the OpenAPI snapshot text for that version.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record PublishedSpecSnapshotDto(
    long SpecId,
    long VersionId,
    string VersionNumber,
    string SpecName,
    string OpenApiSnapshot);
