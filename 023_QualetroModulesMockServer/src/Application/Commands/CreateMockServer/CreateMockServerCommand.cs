/*
 * Command that asks for a new named mock server within a project and yields a MockServerDetailDto.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.MockServer.Contracts.Dtos;

namespace Qualetro.Modules.MockServer.Application.Commands.CreateMockServer;

/// <summary>
/// The project is given directly by ProjectPublicId, with IProjectScoped marking it, rather than
/// being reached through a resource.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record CreateMockServerCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Name,
    long CreatorUserId) : ICommand<MockServerDetailDto>, IProjectScoped;
