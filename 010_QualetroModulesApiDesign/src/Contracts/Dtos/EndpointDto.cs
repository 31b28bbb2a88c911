using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// Lightweight endpoint DTO for list views.
/// Contains only the data needed for list display.
/// </summary>
public record EndpointDto(
    Guid Id,
    string Path,
    HttpMethodType Method,
    string Summary,
    string? OperationId,
    string[] Tags,
    bool IsDeprecated,
    int ParameterCount,
    int ResponseCount,
    int SortOrder,
    Guid? FolderId,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null,
    Guid? VersionId = null);
