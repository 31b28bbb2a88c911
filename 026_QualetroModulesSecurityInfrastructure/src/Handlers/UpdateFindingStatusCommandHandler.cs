using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.UpdateFindingStatus;
using Qualetro.Modules.Security.Contracts.Dtos;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Modules.Security.Infrastructure.Services;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>Strict: an illegal status transition is an error, not a skipped item.</summary>
public sealed class UpdateFindingStatusCommandHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, IIdentityModule identityModule, FindingDtoMapper mapper)
    : ICommandHandler<UpdateFindingStatusCommand, SecurityFindingDto>
{
    public async Task<SecurityFindingDto> Handle(UpdateFindingStatusCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        // Runs before the finding is loaded. A missing reason or an unknown assignee fails even
        // when the finding does not exist.
        var assigneeId = await FindingStatusChange.ValidateAsync(identityModule, request.OrganizationId, request.NewStatus,
            request.AssignedToUserPublicId, request.ResolutionNotes, cancellationToken);
        // Tracked, unlike the read handlers, because this finding is changed and saved.
        var finding = await dbContext.Findings
            .FirstOrDefaultAsync(f => f.PublicId == request.FindingPublicId && f.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("SecurityFinding", request.FindingPublicId);
        // A refused transition throws a conflict with code ILLEGAL_STATUS_TRANSITION, and nothing
        // is written.
        if (finding.CheckTransition(request.NewStatus) is { } refused)
            throw new ConflictException(refused, "ILLEGAL_STATUS_TRANSITION");

        // The history row and the status change are saved by the same SaveChangesAsync, so they
        // persist together.
        dbContext.FindingStatusHistory.Add(FindingStatusChange.Apply(finding, request.NewStatus, assigneeId, request.ResolutionNotes, request.ActorUserId));
        await dbContext.SaveChangesAsync(cancellationToken);
        // Mapped after saving, so the DTO shows the stored state.
        return await mapper.ToDtoAsync(finding, cancellationToken);
    }
}
