using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateResponseExtraction;

/// <summary>
/// Authorization is project-scoped via <see cref="ProjectScopedResource.ResponseExtraction"/>,
/// resolved through <see cref="ExtractionPublicId"/>. Mirrors
/// <see cref="UpdateRequestHeader.UpdateRequestHeaderCommand"/>.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.ResponseExtraction, nameof(ExtractionPublicId),
    TeamProjectRole.Editor)]
public record UpdateResponseExtractionCommand(
    long OrganizationId,
    Guid ExtractionPublicId,
    string VariableName,
    ExtractionSource Source,
    string? JsonPath,
    string? HeaderName,
    long UserId)
    : ICommand<ResponseExtractionDto>;
