using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.CreateSchema;

/// <summary>
/// Needs specs:write and project Editor role. BranchPublicId defaults to null, so callers that omit
/// it keep compiling; JsonSchema is the only non-nullable content field.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateSchemaCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    string Name,
    string JsonSchema,
    string? Description,
    long CreatorUserId,
    Guid? BranchPublicId = null) : ICommand<SchemaDetailDto>, IProjectScoped;
