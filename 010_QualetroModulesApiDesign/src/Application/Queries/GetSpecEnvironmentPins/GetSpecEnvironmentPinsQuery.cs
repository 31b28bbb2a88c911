/*
 * Query message requesting the environment pins of one spec in a project, answered with a
 * read-only list of EnvironmentPinDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetSpecEnvironmentPins;

[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetSpecEnvironmentPinsQuery(
    Guid ProjectPublicId,
    Guid SpecPublicId,
    long OrganizationId
) : IQuery<IReadOnlyList<EnvironmentPinDto>>, IProjectScoped;
