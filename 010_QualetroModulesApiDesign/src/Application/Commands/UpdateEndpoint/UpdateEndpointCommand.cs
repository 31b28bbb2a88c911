using MediatR;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateEndpoint;

/// <summary>
/// Patches an endpoint within a version. Honours optimistic concurrency
/// via <see cref="ExpectedRowVersion"/>.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateEndpointCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    Guid VersionPublicId,
    Guid EndpointPublicId,
    string Path,
    HttpMethodType Method,
    string Summary,
    string Description,
    string OperationId,
    string[] Tags,
    bool IsDeprecated,
    long ModifierUserId,
    byte[] ExpectedRowVersion,
    string? InternalNotes = null) : ICommand<ConcurrencyResult>, IProjectScoped;
