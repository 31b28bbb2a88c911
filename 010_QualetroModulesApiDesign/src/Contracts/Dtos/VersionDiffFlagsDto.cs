/*
 * Immutable result of comparing two spec versions, bundling a summary, per-endpoint and per-schema
 * change flags, and references to removed items.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record VersionDiffFlagsDto(
    SpecVersionDto SourceVersion,
    SpecVersionDto TargetVersion,
    DiffSummary Summary,
    List<EntityChangeFlagDto> EndpointChanges,
    List<SchemaChangeFlagDto> SchemaChanges,
    List<RemovedEndpointRefDto> RemovedEndpoints,
    List<RemovedSchemaRefDto> RemovedSchemas);
