namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

/// <summary>
/// RequestBody component list DTO with pagination.
/// </summary>
public record RequestBodyComponentListDto(
    List<RequestBodyComponentDto> Items,
    int TotalCount);
