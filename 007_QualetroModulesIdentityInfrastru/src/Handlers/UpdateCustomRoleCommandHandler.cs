/*
 * Handles the command that edits a custom role's name, description, color and permissions, and
 * returns the updated role with its member count. Permission input is validated before any
 * database access. The role is then loaded within the organization, checked for a name clash,
 * updated and saved. Finally, organization members assigned to it are counted.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Application.Commands.UpdateCustomRole;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Infrastructure.Data;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class UpdateCustomRoleCommandHandler : ICommandHandler<UpdateCustomRoleCommand, CustomRoleDto>
{
    private readonly IdentityDbContext _dbContext;

    public UpdateCustomRoleCommandHandler(IdentityDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<CustomRoleDto> Handle(UpdateCustomRoleCommand request, CancellationToken cancellationToken)
    {
        // A null permission list is treated as empty here, so it passes both checks; every entry
        // missing from Permissions.All is named in the message, joined by commas.
        var invalidPermissions = (request.PermissionList ?? [])
            .Where(p => !Permissions.All.Contains(p))
            .ToList();
        if (invalidPermissions.Count > 0)
            throw new ValidationException($"Invalid permissions: {string.Join(", ", invalidPermissions)}", "INVALID_PERMISSIONS");
        // This check runs after the invalid check; an empty list has no invalid entries, so it
        // always reaches this point and is rejected.
        if (request.PermissionList is { Count: 0 })
            throw new ValidationException("At least one permission must be specified.", "EMPTY_PERMISSIONS");

        // The role must belong to the request's organization and not be deleted; otherwise
        // CUSTOM_ROLE_NOT_FOUND is raised.
        var customRole = await _dbContext.CustomRoles
            .FirstOrDefaultAsync(r => r.PublicId == request.PublicId
                                     && r.OrganizationId == request.OrganizationId
                                     && !r.IsDeleted, cancellationToken);

        if (customRole is null)
            throw new NotFoundException("Custom role not found.", "CUSTOM_ROLE_NOT_FOUND");

        // The duplicate check runs only when a name is given and its trimmed form differs ignoring
        // case, so changing just the letter case never conflicts with the role itself.
        if (request.Name is not null && !customRole.Name.Equals(request.Name.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // The clash query compares against the trimmed name, skips deleted roles and excludes
            // the role being edited.
            var duplicateExists = await _dbContext.CustomRoles
                .AnyAsync(r => r.OrganizationId == request.OrganizationId
                              && r.Name == request.Name.Trim()
                              && !r.IsDeleted
                              && r.Id != customRole.Id, cancellationToken);
            if (duplicateExists)
                throw new ConflictException($"A custom role with the name '{request.Name.Trim()}' already exists.", "CUSTOM_ROLE_NAME_DUPLICATE");
        }

        // Name, description and color are passed as received, and the permission list, possibly
        // null, goes to UpdatePermissions.
        customRole.Update(request.Name, request.Description, request.Color);
        customRole.UpdatePermissions(request.PermissionList);
        customRole.SetModified(request.UserId);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The member count is queried after saving and counts organization members whose
        // CustomRoleId is this role's id.
        var memberCount = await _dbContext.OrganizationMembers
            .CountAsync(m => m.CustomRoleId == customRole.Id, cancellationToken);

        // The permission count is taken from the entity's Permissions collection after the update.
        return new CustomRoleDto(
            customRole.PublicId,
            customRole.Name,
            customRole.Description,
            customRole.Color,
            customRole.Permissions,
            customRole.Permissions.Count,
            memberCount,
            customRole.CreatedAt);
    }
}
