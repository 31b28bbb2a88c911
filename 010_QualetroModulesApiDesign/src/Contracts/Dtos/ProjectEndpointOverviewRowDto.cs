/*
 * Positional record for one endpoint row in a project overview, pairing path and method with its
 * spec, optional version, tags, and parameter and response counts; the duplicate group id is
 * nullable.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record ProjectEndpointOverviewRowDto(
    Guid Id,
    Guid SpecId,
    string SpecName,
    Guid? VersionId,
    string? VersionNumber,
    string Path,
    HttpMethodType Method,
    string? Summary,
    string? OperationId,
    string[]? Tags,
    bool IsDeprecated,
    int ParameterCount,
    int ResponseCount,
    int? DuplicateGroupId);
