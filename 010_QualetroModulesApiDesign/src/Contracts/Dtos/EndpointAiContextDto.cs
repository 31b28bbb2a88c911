/*
 * Immutable record gathering one endpoint's path, method, optional descriptive text, tags,
 * parameters, optional request body, responses and security scheme names, along with a spec name
 * and optional base path, all held in read-only collections.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointAiContextDto(
    long Id,
    Guid PublicId,
    string Path,
    string Method,
    string? Summary,
    string? Description,
    string? OperationId,
    IReadOnlyList<string> Tags,
    IReadOnlyList<EndpointParameterContextDto> Parameters,
    EndpointRequestBodyContextDto? RequestBody,
    IReadOnlyList<EndpointResponseContextDto> Responses,
    IReadOnlyList<string> SecuritySchemes,
    string SpecName,
    string? SpecBasePath);
