using FluentValidation;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateApiSpec;

/// <summary>
/// Cria um ApiSpec.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record CreateApiSpecCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string Version,
    OpenApiVersion OpenApiVersion,
    string Description,
    string BasePath,
    long CreatorUserId
) : ICommand<ApiSpecDetailDto>, IProjectScoped;
