using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.AddParameter;

/// <summary>
/// Add a parameter to an endpoint.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record AddParameterCommand(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid EndpointPublicId,
    string Name,
    ParameterLocation In,
    SchemaType SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    string? Example,
    string? DefaultValue,
    long CreatorUserId,
    Guid? SchemaPublicId = null
) : ICommand<ParameterDto>, IProjectScoped;
