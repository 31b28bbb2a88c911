/*
 * Approves one documentation version for a user, scoped to a project. The handler checks four
 * things in turn: the documentation exists in the project, its approval workflow is switched on,
 * the user is an allowed approver, and the version belongs to that documentation. Only then does
 * it mark the version approved and save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.ApproveDocVersion;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class ApproveDocVersionCommandHandler : ICommandHandler<ApproveDocVersionCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public ApproveDocVersionCommandHandler(DocumentationDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(ApproveDocVersionCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Deleted documentation and documentation from another project both count as not found.
        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken);
        if (documentation == null)
            throw new NotFoundException($"Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        if (!documentation.RequireApproval)
            throw new ConflictException("Approval workflow is not enabled for this documentation.", "APPROVAL_NOT_REQUIRED");

        // ApproverUserIds holds a JSON array of user ids. When it is blank or deserializes to
        // null, any user may approve. For example, with "[5,9]" user 7 is refused and user 9
        // passes. Malformed JSON makes Deserialize throw instead.
        if (!string.IsNullOrWhiteSpace(documentation.ApproverUserIds))
        {
            var approvers = System.Text.Json.JsonSerializer.Deserialize<long[]>(documentation.ApproverUserIds);
            if (approvers != null && !approvers.Contains(request.ApprovedByUserId))
                throw new ForbiddenException("You are not authorized to approve this version.", "NOT_AN_APPROVER");
        }

        var version = await _dbContext.DocVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.DocumentationId == documentation.Id && !v.IsDeleted, cancellationToken);
        if (version == null)
            throw new NotFoundException($"Version not found.", "VERSION_NOT_FOUND");

        // Approve and SetModified change only the tracked entity; nothing is stored until the save
        // below.
        version.Approve(request.ApprovedByUserId);
        version.SetModified(request.ApprovedByUserId);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
