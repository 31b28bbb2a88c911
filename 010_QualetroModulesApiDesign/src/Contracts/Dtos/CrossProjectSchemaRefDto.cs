/*
 * Immutable record pairing endpoint, spec and project ids with a reference URI and location.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public sealed record CrossProjectSchemaRefDto(
    long EndpointId,
    long SpecId,
    long ProjectId,
    string RefUri,
    string Location);
