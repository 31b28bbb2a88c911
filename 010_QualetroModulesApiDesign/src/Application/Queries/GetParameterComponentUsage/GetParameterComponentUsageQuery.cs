/*
 * Carries the ids for asking where one parameter component is used, and is answered with a
 * ComponentUsageDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponentUsage;

/// <summary>
/// VersionPublicId is the only optional member, and it defaults to null when a caller leaves it
/// out.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetParameterComponentUsageQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ParameterComponentPublicId,
    long UserId,
    Guid? VersionPublicId = null)
    : IQuery<ComponentUsageDto>, IProjectScoped;
