using MediatR;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.AcceptSharedComponentUpdate;

/// <summary>
/// Accepts a shared component update and applies the new version to the usage.
/// </summary>
[RequireProjectAccess(TeamProjectRole.Editor)]
[RequirePermission("specs:write")]
public record AcceptSharedComponentUpdateCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid UsagePublicId,
    long UserId
) : ICommand<SharedComponentUsageDto>, IProjectScoped;
