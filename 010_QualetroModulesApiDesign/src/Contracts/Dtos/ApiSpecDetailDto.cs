/*
 * Holds the full detail of one API specification as an immutable record, with optional descriptive
 * fields, timestamps and a row version that defaults to null.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;
public record ApiSpecDetailDto(
    Guid Id,
    string Name,
    string Version,
    OpenApiVersion OpenApiVersion,
    string? Description,
    string? BasePath,
    string? ServerUrl,
    string? ContactEmail,
    string? LicenseIdentifier,
    SpecificationFormat Format,
    DateTime CreatedAt,
    DateTime? ModifiedAt,
    string? RowVersion = null
);
