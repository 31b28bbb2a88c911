/*
 * Immutable record carrying the input for a new organization-level shared schema; sending it
 * yields a SharedSchemaDetailDto.
 */
using MediatR;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateOrgSharedSchema;

/// <summary>
/// Tagged for governance only, with no project role requirement.
/// </summary>
[RequirePermission("org:manage-governance")]
public record CreateOrgSharedSchemaCommand(
    long OrganizationId, string Name, string JsonSchema, string? Description, long CreatorUserId)
    : ICommand<SharedSchemaDetailDto>;
