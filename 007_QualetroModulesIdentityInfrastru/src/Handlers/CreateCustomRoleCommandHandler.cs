/*
 * Creates an organization-scoped custom role. It first awaits the billing feature check for
 * "custom_roles", then rejects unknown permission names and empty permission lists. It also
 * rejects a name already used by a non-deleted role in the same organization. Only then does it
 * build the entity, stamp the creator, save it and map it to a DTO.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.Billing.Contracts;
using Qualetro.Modules.Identity.Application.Commands.CreateCustomRole;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Modules.Identity.Infrastructure.Data;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers;

public class CreateCustomRoleCommandHandler : ICommandHandler<CreateCustomRoleCommand, CustomRoleDto>
{
    private readonly IdentityDbContext _dbContext;
    private readonly IBillingModule _billing;

    public CreateCustomRoleCommandHandler(IdentityDbContext dbContext, IBillingModule billing)
    {
        _dbContext = dbContext;
        _billing = billing;
    }

    public async Task<CustomRoleDto> Handle(CreateCustomRoleCommand request, CancellationToken cancellationToken)
    {
        // Feature-gate check: free orgs blocked
        await _billing.CheckFeatureAsync(request.OrganizationId, "custom_roles", cancellationToken);

        // Validate permissions against the known list
        var invalidPerms = request.PermissionList
            .Where(p => !Permissions.All.Contains(p))
            .ToList();

        // For a list of "a" and "b" where only "b" is unknown, the message reads "Invalid
        // permissions: b", naming every bad entry at once.
        if (invalidPerms.Count > 0)
        {
            throw new ValidationException(
                $"Invalid permissions: {string.Join(", ", invalidPerms)}",
                "INVALID_PERMISSIONS");
        }

        // An empty list passes the unknown-name check because there is nothing to flag, so it is
        // caught here with its own error code.
        if (request.PermissionList.Count == 0)
        {
            throw new ValidationException(
                "At least one permission must be specified.",
                "EMPTY_PERMISSIONS");
        }

        // Check for duplicate name within org
        var nameExists = await _dbContext.CustomRoles
            .AnyAsync(r => r.OrganizationId == request.OrganizationId
                        && r.Name == request.Name.Trim()
                        && !r.IsDeleted, cancellationToken);

        // The name is compared after trimming, so "Admin " conflicts with an existing "Admin".
        // Soft-deleted roles are ignored, which lets a deleted role's name be reused.
        if (nameExists)
        {
            throw new ConflictException(
                $"A custom role with the name '{request.Name.Trim()}' already exists.",
                "CUSTOM_ROLE_NAME_DUPLICATE");
        }

        // The untrimmed name from the request is passed here, while the duplicate check above used
        // the trimmed form.
        var customRole = CustomRole.Create(
            organizationId: request.OrganizationId,
            name: request.Name,
            description: request.Description,
            color: request.Color,
            permissions: request.PermissionList);

        customRole.SetCreated(request.UserId);
        _dbContext.CustomRoles.Add(customRole);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The permission count is taken from the saved entity, and the literal 0 fills the
        // following field for the new role.
        return new CustomRoleDto(
            customRole.PublicId,
            customRole.Name,
            customRole.Description,
            customRole.Color,
            customRole.Permissions,
            customRole.Permissions.Count,
            0,
            customRole.CreatedAt);
    }
}
