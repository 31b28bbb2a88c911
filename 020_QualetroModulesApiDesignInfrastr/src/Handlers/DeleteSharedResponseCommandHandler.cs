/*
 * Resolves the project id from the public id and organization, then finds that project's
 * non-deleted component library, then the non-deleted shared response with the given public id
 * inside it. The response is marked deleted and modified by the requesting user and saved. A
 * missing library or response throws NotFoundException with its own code, and nothing is saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteSharedResponse;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Soft-deletes a shared response from the project's component library
/// and marks it as modified by the requesting user.
/// </summary>
public class DeleteSharedResponseCommandHandler
    : ICommandHandler<DeleteSharedResponseCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ILogger<DeleteSharedResponseCommandHandler> _logger;

    public DeleteSharedResponseCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ILogger<DeleteSharedResponseCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _logger = logger;
    }

    public async Task Handle(
        DeleteSharedResponseCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the Id is projected because it is needed just to scope the response lookup.
        var library = await _dbContext.ComponentLibraries
            .Where(cl => cl.ProjectId == projectId && !cl.IsDeleted)
            .Select(cl => new { cl.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (library is null)
            throw new NotFoundException(
                "Component library not found.", "LIBRARY_NOT_FOUND");

        // Matching on the library Id keeps a public id from reaching another project's response. A
        // response that is already deleted counts as not found.
        var response = await _dbContext.SharedResponses
            .FirstOrDefaultAsync(
                r => r.PublicId == request.SharedResponsePublicId
                  && r.ComponentLibraryId == library.Id
                  && !r.IsDeleted,
                cancellationToken);

        if (response is null)
            throw new NotFoundException(
                "Shared response not found.", "SHARED_RESPONSE_NOT_FOUND");

        response.Delete(request.UserId);
        response.SetModified(request.UserId);
        // The response was loaded with tracking, so one save writes both the Delete and
        // SetModified changes.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Deleted shared response '{Name}' (PublicId: {PublicId})",
            response.Name, response.PublicId);
    }
}
