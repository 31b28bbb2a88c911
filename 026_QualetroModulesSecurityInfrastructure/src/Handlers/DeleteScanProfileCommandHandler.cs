using Hangfire;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Security.Application.Commands.DeleteScanProfile;
using Qualetro.Modules.Security.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Security.Infrastructure.Handlers;

/// <summary>Soft-deletes a scan profile and drops its schedule; its runs and findings stay.</summary>
public sealed class DeleteScanProfileCommandHandler(
    SecurityDbContext dbContext, ProjectsDbContext projectsDbContext, IRecurringJobManager recurringJobs)
    : ICommandHandler<DeleteScanProfileCommand>
{
    public async Task Handle(DeleteScanProfileCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var profile = await dbContext.ScanProfiles
            .FirstOrDefaultAsync(p => p.PublicId == request.ScanProfilePublicId && p.ProjectId == projectId, cancellationToken)
            ?? throw new NotFoundException("ScanProfile", request.ScanProfilePublicId);
        profile.Delete(request.DeleterUserId);
        // Removed before the save, so a failed save leaves the profile undeleted but without its
        // recurring job. RemoveIfExists also accepts a profile that never had one.
        recurringJobs.RemoveIfExists(UpdateScanProfileCommandHandler.RecurringJobId(profile.PublicId));
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
