/*
 * Carries exported specification text together with its format, content type and file name.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ExportResultDto(
    string Content,
    SpecificationFormat Format,
    string ContentType,
    string FileName);
