/*
 * Parameterless query answered by a read-only list of PermissionGroupDto, with no organization or
 * user identifier.
 */
using MediatR;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Queries.GetAllPermissions;

[RequireAuthenticatedUser]
public record GetAllPermissionsQuery : IQuery<IReadOnlyList<PermissionGroupDto>>;
