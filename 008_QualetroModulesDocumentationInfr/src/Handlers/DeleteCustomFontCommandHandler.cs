/*
 * Removes a custom font from a documentation site, either the body font or the code font depending
 * on IsCodeFont. It loads the documentation within the resolved project, deletes the stored font
 * blob, clears the matching URL, stamps the modifying user and saves.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Documentation.Application.Commands.DeleteCustomFont;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Documentation.Infrastructure.Portal;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class DeleteCustomFontCommandHandler : ICommandHandler<DeleteCustomFontCommand>
{
    private readonly DocumentationDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPortalBlobStorageService _blobStorageService;

    public DeleteCustomFontCommandHandler(
        DocumentationDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPortalBlobStorageService blobStorageService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _blobStorageService = blobStorageService;
    }

    public async Task Handle(DeleteCustomFontCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);
        var documentation = await _dbContext.Documentations
            .FirstOrDefaultAsync(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted, cancellationToken);

        if (documentation == null)
        {
            throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");
        }

        // IsCodeFont picks the field here and again at the setter below, so both steps touch the
        // same font; for example, true reads CustomCodeFontUrl and later clears it.
        var blobUrl = request.IsCodeFont ? documentation.CustomCodeFontUrl : documentation.CustomFontUrl;

        if (string.IsNullOrEmpty(blobUrl))
        {
            throw new ValidationException("No custom font is configured.", "NO_CUSTOM_FONT");
        }

        // If the blob deletion throws, the URL is not cleared and no save happens.
        await _blobStorageService.DeleteFontBlobAsync(request.DocumentationPublicId, blobUrl, cancellationToken);

        if (request.IsCodeFont)
        {
            documentation.SetCustomCodeFontUrl(null);
        }
        else
        {
            documentation.SetCustomFontUrl(null);
        }
        // The modification stamp and the cleared URL are written together by the single save.
        documentation.SetModified(request.UserId);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
