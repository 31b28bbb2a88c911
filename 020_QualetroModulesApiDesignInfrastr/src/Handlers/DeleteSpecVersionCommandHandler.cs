/*
 * Deletes one version of an API specification, and only while that version is still a draft. It
 * resolves the project from its public id, then the specification in that project, then the
 * version in that specification. A missing item gives not found, and a non-draft version gives a
 * conflict, both before anything is saved.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteSpecVersion;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteSpecVersionCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext) : ICommandHandler<DeleteSpecVersionCommand>
{
    public async Task Handle(DeleteSpecVersionCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // The spec must belong to the resolved project, so a matching public id elsewhere still
        // reports not found.
        var spec = await dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // The version is loaded as a full tracked entity because it is changed and saved below.
        var version = await dbContext.SpecVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id, cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // Any status other than Draft is rejected here, so no change is made.
        if (version.Status != VersionStatus.Draft)
            throw new ConflictException("Only draft versions can be deleted.", "VERSION_NOT_DRAFT");

        // The delete only affects the tracked entity until SaveChangesAsync writes it.
        version.Delete(request.DeleterUserId);
        await dbContext.SaveChangesAsync(cancellationToken);
    }
}
