/*
 * Requests the list of parameter components in one spec, and is answered with a
 * ParameterComponentListDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetParameterComponents;

/// <summary>
/// Carries OrganizationId alongside the project and spec ids, and VersionPublicId must be passed
/// explicitly, with null allowed.
/// </summary>
[RequirePermission("specs:read")]
[RequireProjectAccess(TeamProjectRole.Viewer)]
public record GetParameterComponentsQuery(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    long UserId)
    : IQuery<ParameterComponentListDto>, IProjectScoped;
