/*
 * Copies a shared schema from an organization's component library into a project's component
 * library and returns the new copy's details. It first finds the project within the requested
 * organization, then loads that organization's non-deleted library and the source schema inside
 * it, throwing NotFoundException when any of these is missing. It reuses the project's existing
 * library or creates one, rejects a name already taken there with ConflictException, then saves
 * and logs the copy. The project lookup reads from the projects context, while every write goes
 * through the API design context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.ForkOrgSchemaToProject;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

// ==================== COMPONENT LIBRARY ====================

public class ForkOrgSchemaToProjectCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    ILogger<ForkOrgSchemaToProjectCommandHandler> logger)
    : ICommandHandler<ForkOrgSchemaToProjectCommand, SharedSchemaDetailDto>
{
    /// <summary>
    /// The project query filters on both public id and organization, so a project from another
    /// organization reads as not found; only its Id and Name are selected.
    /// </summary>
    public async Task<SharedSchemaDetailDto> Handle(
        ForkOrgSchemaToProjectCommand request, CancellationToken cancellationToken)
    {
        // 1. Resolve project
        var project = await projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId && p.OrganizationId == request.OrganizationId)
            .Select(p => new { p.Id, p.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // 2. Fetch source org library
        var orgLibrary = await dbContext.ComponentLibraries
            .FirstOrDefaultAsync(l =>
                l.OrganizationId == request.OrganizationId &&
                !l.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Organization component library not found.", "ORG_LIBRARY_NOT_FOUND");

        // The schema must sit in the organization library found above, so a matching public id in
        // some other library is also reported as not found.
        var sourceSchema = await dbContext.SharedSchemas
            .FirstOrDefaultAsync(s =>
                s.PublicId == request.SourceSharedSchemaPublicId &&
                s.ComponentLibraryId == orgLibrary.Id &&
                !s.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Source shared schema not found in organization library.", "SHARED_SCHEMA_NOT_FOUND");

        // 3. Get or create project library
        var projectLibrary = await dbContext.ComponentLibraries
            .FirstOrDefaultAsync(l =>
                l.ProjectId == project.Id &&
                !l.IsDeleted, cancellationToken);

        // The first fork into a project creates its library, named "Shared Components" with no
        // third value; later forks reuse it.
        if (projectLibrary == null)
        {
            projectLibrary = ComponentLibrary.CreateForProject(
                project.Id,
                "Shared Components",
                null);
            projectLibrary.SetCreated(request.CreatorUserId);
            dbContext.ComponentLibraries.Add(projectLibrary);
            // The new library is saved right away, before the duplicate-name query and the fork
            // insert that reference projectLibrary.Id.
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // 4. Check for duplicate name in project library
        var nameExists = await dbContext.SharedSchemas
            .AnyAsync(s =>
                s.ComponentLibraryId == projectLibrary.Id &&
                s.Name == sourceSchema.Name.Trim() &&
                !s.IsDeleted, cancellationToken);

        // Only non-deleted schemas in this project library count, so a soft-deleted copy with the
        // same name does not block a new fork.
        if (nameExists)
            throw new ConflictException(
                $"Shared schema '{sourceSchema.Name}' already exists in this project library.",
                "SHARED_SCHEMA_EXISTS");

        // 5. Clone schema into project library
        var forkedSchema = SharedSchema.Create(
            projectLibrary.Id,
            sourceSchema.Name,
            sourceSchema.JsonSchema,
            sourceSchema.Description,
            sourceSchema.RefPath);

        // The fork is stamped with the requesting user, not the source schema's creator.
        forkedSchema.SetCreated(request.CreatorUserId);
        dbContext.SharedSchemas.Add(forkedSchema);
        await dbContext.SaveChangesAsync(cancellationToken);

        // The log records the internal project Id alongside both public schema ids.
        logger.LogInformation(
            "Forked org shared schema '{Name}' (Source: {SourcePublicId}) to project {ProjectId} as {ForkedPublicId}",
            forkedSchema.Name, request.SourceSharedSchemaPublicId, project.Id, forkedSchema.PublicId);

        return new SharedSchemaDetailDto(
            forkedSchema.PublicId, forkedSchema.Name, forkedSchema.Description,
            forkedSchema.JsonSchema, forkedSchema.Version, 0,
            forkedSchema.CreatedAt, forkedSchema.ModifiedAt,
            Convert.ToBase64String(forkedSchema.RowVersion));
    }
}
