/*
 * Replaces the branding of a documentation portal found within its project. Logo, primary and
 * accent colors, favicon and footer text all come from the request; the modifier is then stamped
 * and the change saved. The documentation must match the public id and the resolved project and
 * must not be soft-deleted, otherwise NotFound is thrown.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.UpdatePortalBranding;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class UpdatePortalBrandingCommandHandler : ICommandHandler<UpdatePortalBrandingCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public UpdatePortalBrandingCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task Handle(UpdatePortalBrandingCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, cancellationToken);

        var documentation = await _dbContext.Documentations
            .Where(d => d.PublicId == request.DocumentationPublicId
                && d.ProjectId == projectId && !d.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        if (documentation is null)
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // These colors are the same fields UpdatePortalAppearanceCommandHandler writes through
        // UpdateBranding, so whichever of the two commands saves last decides them.
        documentation.UpdateBranding(
            request.LogoUrl, request.PrimaryColor, request.AccentColor,
            request.FaviconUrl, request.FooterText);

        // The modifier stamp and the branding change go out in the same SaveChangesAsync call.
        documentation.SetModified(request.ModifiedByUserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
