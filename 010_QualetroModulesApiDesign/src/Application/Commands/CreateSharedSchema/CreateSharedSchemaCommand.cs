/*
 * Carries the inputs for creating a shared schema in a project as an immutable record, answered
 * with a SharedSchemaDetailDto.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateSharedSchema;

/// <summary>
/// Requires the specs:write permission plus Editor access to the project.
/// </summary>
[RequirePermission(new[] { "specs:write" })]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateSharedSchemaCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    string JsonSchema,
    string Description,
    long CreatorUserId)
    : ICommand<SharedSchemaDetailDto>, IProjectScoped;
