/*
 * Groups every entry of Permissions.Registry by module and turns each group into a
 * PermissionGroupDto that holds the module key and one PermissionDto (name and description) per
 * entry.
 */
using MediatR;
using Qualetro.Modules.Identity.Application.Queries.GetAllPermissions;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class GetAllPermissionsQueryHandler : IRequestHandler<GetAllPermissionsQuery, IReadOnlyList<PermissionGroupDto>>
{
    public Task<IReadOnlyList<PermissionGroupDto>> Handle(GetAllPermissionsQuery request, CancellationToken cancellationToken)
    {
        var groups = Permissions.Registry
            .GroupBy(p => p.Module)
            .Select(g => new PermissionGroupDto(
                g.Key,
                g.Select(p => new PermissionDto(p.Permission, p.Description)).ToList()))
            .ToList();

        // Nothing is awaited, so the built list is returned inside an already completed task.
        return Task.FromResult<IReadOnlyList<PermissionGroupDto>>(groups);
    }
}
