using MediatR;

using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;


namespace Qualetro.Modules.ApiDesign.Application.Commands.PromoteResponseToLibrary;

// Doc 17 Phase G — authority to promote a spec-local response into the
// reusable library. Parity with NewVersionCommand: manager-floor specs:write
// + server project-access floor.
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Admin)]
public record PromoteResponseToLibraryCommand(
    long   OrganizationId,
    Guid   ProjectPublicId,
    Guid   SpecPublicId,
    Guid   ResponsePublicId,
    long   CreatorUserId
) : ICommand<SharedResponseDetailDto>, IProjectScoped;
