/*
 * Immutable positional records that pair internal long ids with public Guids;
 * SpecAnalysisContextDto nests lists of endpoint and schema items, and each schema item nests its
 * own property records.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// VersionPublicId and VersionLabel are nullable, so an entry may carry no version.
/// </summary>
public record UsedByDto(
    Guid SpecPublicId,
    string SpecName,
    Guid? VersionPublicId,
    string? VersionLabel,
    int LinkedVersion,
    bool HasUpdate);



public record SpecAnalysisContextDto(
    long SpecId,
    Guid SpecPublicId,
    string SpecName,
    IReadOnlyList<EndpointAnalysisItemDto> Endpoints,
    IReadOnlyList<SchemaAnalysisItemDto> Schemas);

public record EndpointAnalysisItemDto(
    long Id,
    Guid PublicId,
    string Path,
    string Method,
    string? Summary,
    string? Description);

public record SchemaAnalysisItemDto(
    long Id,
    Guid PublicId,
    string Name,
    string? Description,
    IReadOnlyList<SchemaPropertyContextDto> Properties);
