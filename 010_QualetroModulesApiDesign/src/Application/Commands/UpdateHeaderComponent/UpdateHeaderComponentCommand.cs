/*
 * A command record asking to update one header component of a spec version. It is answered with a
 * HeaderComponentDetailDto.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateHeaderComponent;

/// <summary>
/// Callers need the specs:write permission and at least the Editor project role. Record equality
/// compares ExpectedRowVersion by array reference, not by its bytes.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(minimumRole: TeamProjectRole.Editor)]
public record UpdateHeaderComponentCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid HeaderComponentPublicId,
    string Name,
    string SchemaType,
    bool Required,
    string? Description,
    string? SchemaFormat,
    Guid? SchemaPublicId,
    string? Example,
    string? DefaultValue,
    bool IsDeprecated,
    long ModifierUserId,
    byte[] ExpectedRowVersion)
    : ICommand<HeaderComponentDetailDto>, IProjectScoped;
