/*
 * Command message asking to add a header to a reusable response component of a spec and return it
 * as a ResponseHeaderDto; an optional HeaderComponentPublicId can be supplied alongside the inline
 * schema fields.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.AddResponseComponentHeader;

/// <summary>
/// Same specs:write permission and Editor project role as the endpoint-response header command.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record AddResponseComponentHeaderCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid ResponseComponentPublicId,
    string Name,
    string SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    string? Example,
    Guid? HeaderComponentPublicId,
    long CreatorUserId) : ICommand<ResponseHeaderDto>, IProjectScoped;
