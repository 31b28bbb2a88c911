/*
 * Carries the ids for reading one parameter component in a spec and project, and is answered with
 * a ParameterComponentDetailDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponentById;

/// <summary>
/// Because this is a positional record, two queries are equal when all four ids match.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetParameterComponentByIdQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ParameterComponentPublicId,
    long UserId)
    : IQuery<ParameterComponentDetailDto>, IProjectScoped;
