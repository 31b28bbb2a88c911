using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.LinkSharedComponent;

/// <summary>
/// Needs "specs:write" and Editor access. A null VersionPublicId leaves the link without a
/// specific spec version. The call returns the created usage as a SharedComponentUsageDto.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record LinkSharedComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid? VersionPublicId,
    Guid SharedComponentPublicId,
    string ComponentType,
    string LocalOverrideName,
    long CreatorUserId) : ICommand<SharedComponentUsageDto>, IProjectScoped;
