namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>
/// External system metadata for the details panel.
/// </summary>
public record ExternalServiceDto(
    Guid Id,
    string Name,
    string? BaseUrl,
    string? LogoUrl,
    string? Description,
    string? DocsUrl,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
