using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Full endpoint DTO for detail views.
/// Includes parameters, request body, responses and security schemes.
/// </summary>
public record EndpointDetailDto(
    Guid Id,
    string Path,
    HttpMethodType Method,
    string Summary,
    string? Description,
    string? OperationId,
    string[] Tags,
    bool IsDeprecated,
    int SortOrder,
    List<ParameterDto> Parameters,
    RequestBodyDto? RequestBody,
    List<ResponseDto> Responses,
    List<EndpointSecuritySchemeDto> SecuritySchemes,
    string? InternalNotes,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null,
    Guid? VersionId = null);
