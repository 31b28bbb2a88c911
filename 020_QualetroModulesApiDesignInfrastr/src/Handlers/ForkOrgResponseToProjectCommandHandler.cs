/*
 * Copies a shared response from an organization's component library into a project's library and
 * returns the new copy's details. It first checks that the project belongs to the organization. It
 * then finds the organization library and the non-deleted source response inside it, and creates
 * the project library on first use. A name that is already present in the project library is
 * rejected before the copy is saved. Projects are read through their own database context, and
 * every write goes through the API-design context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.ForkOrgResponseToProject;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ForkOrgResponseToProjectCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    ILogger<ForkOrgResponseToProjectCommandHandler> logger) : ICommandHandler<ForkOrgResponseToProjectCommand, SharedResponseDetailDto>
{
    public async Task<SharedResponseDetailDto> Handle(ForkOrgResponseToProjectCommand request, CancellationToken cancellationToken)
    {
        // Matching on both public id and organization id means a project from another organization
        // fails the same way as a missing one. Only Id and Name are loaded.
        var project = await projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId && p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id, p.Name })
            .FirstOrDefaultAsync(cancellationToken);
        if (project is null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        var orgLibrary = await dbContext.ComponentLibraries
            .FirstOrDefaultAsync(
                l => l.OrganizationId == request.OrganizationId && !l.IsDeleted,
                cancellationToken);
        if (orgLibrary is null)
        {
            throw new NotFoundException("Organization component library not found.", "ORG_LIBRARY_NOT_FOUND");
        }

        // The source must sit in the organization library found above, so a response from any
        // other library is reported as not found.
        var sourceResponse = await dbContext.SharedResponses
            .FirstOrDefaultAsync(
                r => r.PublicId == request.SourceSharedResponsePublicId && r.ComponentLibraryId == orgLibrary.Id && !r.IsDeleted,
                cancellationToken);
        if (sourceResponse is null)
        {
            throw new NotFoundException("Source shared response not found in organization library.",
                "SHARED_RESPONSE_NOT_FOUND");
        }

        var projectLibrary = await dbContext.ComponentLibraries
            .FirstOrDefaultAsync(l => l.ProjectId == project.Id && !l.IsDeleted, cancellationToken);
        if (projectLibrary is null)
        {
            // The library is saved at once with its own SaveChangesAsync call, so it stays in
            // place even if the fork below later fails or conflicts.
            projectLibrary = ComponentLibrary.CreateForProject(project.Id, "Shared Components", null);
            projectLibrary.SetCreated(request.CreatorUserId);
            dbContext.ComponentLibraries.Add(projectLibrary);
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // The source name is trimmed before the comparison, so a source named "Error " matches an
        // existing project response named "Error" and raises a conflict.
        var alreadyForked = await dbContext.SharedResponses
            .AnyAsync(
                r => r.ComponentLibraryId == projectLibrary.Id && r.Name == sourceResponse.Name.Trim() && !r.IsDeleted,
                cancellationToken);
        if (alreadyForked)
        {
            throw new ConflictException(
                $"Shared response '{sourceResponse.Name}' already exists in this project library.",
                "SHARED_RESPONSE_EXISTS");
        }

        // Every content field is copied, but no reference to the source is passed, so the fork is
        // a separate record with its own PublicId.
        var forked = SharedResponse.Create(
            projectLibrary.Id,
            sourceResponse.Name,
            description: sourceResponse.Description,
            contentType: sourceResponse.ContentType,
            schemaJson: sourceResponse.SchemaJson,
            headers: sourceResponse.Headers,
            example: sourceResponse.Example,
            refPath: sourceResponse.RefPath);
        forked.SetCreated(request.CreatorUserId);

        dbContext.SharedResponses.Add(forked);
        await dbContext.SaveChangesAsync(cancellationToken);

        logger.LogInformation(
            "Forked org shared response '{Name}' (Source: {SourcePublicId}) to project {ProjectId} as {ForkedPublicId}",
            forked.Name, request.SourceSharedResponsePublicId, project.Id, forked.PublicId);

        // The RowVersion bytes are returned as a Base64 string.
        return new SharedResponseDetailDto(
            forked.PublicId,
            forked.Name,
            forked.Description,
            forked.ContentType,
            forked.SchemaJson,
            forked.Headers,
            forked.Example,
            forked.Version,
            0,
            forked.CreatedAt,
            forked.ModifiedAt,
            Convert.ToBase64String(forked.RowVersion));
    }
}
