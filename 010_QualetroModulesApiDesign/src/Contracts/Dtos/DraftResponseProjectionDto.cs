/*
 * Immutable record pairing a spec version id with an optional response example and schema, plus a
 * schema lookup whose values may be null.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record DraftResponseProjectionDto(
    long SpecVersionId,
    string? ResponseExample,
    string? ResponseSchemaJson,
    long? ResponseSchemaId,
    IReadOnlyDictionary<string, string?> SchemaLookup);
