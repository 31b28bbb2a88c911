/*
 * Copies a schema out of an API specification into the project's shared component library and
 * records that specification as its first user. The handler finds the project, then the spec
 * within it, then an undeleted schema within that spec, and then finds or creates the project's
 * library. It refuses a name already used in that library. The shared schema and its usage row are
 * then written in one transaction run under the database execution strategy.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.PromoteSchemaToLibrary;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class PromoteSchemaToLibraryCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext)
    : ICommandHandler<PromoteSchemaToLibraryCommand, SharedSchemaDetailDto>
{
    public async Task<SharedSchemaDetailDto> Handle(
        PromoteSchemaToLibraryCommand request,
        CancellationToken cancellationToken)
    {
        // The returned internal project id scopes both the spec lookup and the library lookup
        // below.
        var projectId = await projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Only the Id is projected, so no spec entity is loaded. A spec id that belongs to another
        // project gives the same not-found result as an unknown one.
        var spec = await dbContext.ApiSpecifications
            .Where(s =>
                s.PublicId == request.SpecPublicId &&
                s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        var schema = await dbContext.Schemas
            .FirstOrDefaultAsync(
                s =>
                    s.PublicId == request.SchemaPublicId &&
                    s.ApiSpecificationId == spec.Id &&
                    !s.IsDeleted,
                cancellationToken);

        if (schema == null)
        {
            throw new NotFoundException("Schema not found.", "SCHEMA_NOT_FOUND");
        }

        // The first promotion in a project creates the library and saves it at once, so a stored
        // library Id exists for the name check and for SharedSchema.Create. This save sits outside
        // the later transaction, so a name conflict still leaves the new library in place.
        var library = await dbContext.ComponentLibraries
            .FirstOrDefaultAsync(
                l => l.ProjectId == (long?)projectId && !l.IsDeleted,
                cancellationToken);

        if (library == null)
        {
            library = ComponentLibrary.CreateForProject(projectId, "Shared Components");
            library.SetCreated(request.CreatorUserId);
            dbContext.ComponentLibraries.Add(library);
            await dbContext.SaveChangesAsync(cancellationToken);
        }

        // Only the source name is trimmed: a schema named " User " conflicts with a stored "User",
        // but a stored " User " is compared as written.
        var nameExists = await dbContext.SharedSchemas
            .AnyAsync(
                s =>
                    s.ComponentLibraryId == library.Id &&
                    s.Name == schema.Name.Trim() &&
                    !s.IsDeleted,
                cancellationToken);

        if (nameExists)
        {
            throw new ConflictException(
                $"A shared schema named '{schema.Name.Trim()}' already exists in the library.",
                "SHARED_SCHEMA_EXISTS");
        }

        var sharedSchema = SharedSchema.Create(
            library.Id,
            schema.Name,
            schema.JsonSchema,
            schema.Description,
            schema.RefPath);
        sharedSchema.SetCreated(request.CreatorUserId);

        // The transaction runs inside the execution strategy so a retrying strategy can repeat the
        // whole block as one unit. The first save must come first, because it gives sharedSchema
        // the Id that the usage row refers to.
        await dbContext.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
        {
            await using var transaction = await dbContext.Database.BeginTransactionAsync(cancellationToken);

            dbContext.SharedSchemas.Add(sharedSchema);
            await dbContext.SaveChangesAsync(cancellationToken);

            // There is no ordering, so when several draft or published versions match, any one of
            // them may be picked. With none, the usage row gets a null version id.
            var specVersion = await dbContext.SpecVersions
                .Where(v =>
                    v.ApiSpecificationId == spec.Id &&
                    (v.Status == VersionStatus.Draft || v.Status == VersionStatus.Published) &&
                    !v.IsDeleted)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);

            var usage = SharedComponentUsage.CreateForSchema(
                sharedSchema.Id,
                spec.Id,
                sharedSchema.Version,
                specVersion?.Id);
            usage.SetCreated(request.CreatorUserId);

            dbContext.SharedComponentUsages.Add(usage);
            await dbContext.SaveChangesAsync(cancellationToken);

            // If anything before this throws, disposing the uncommitted transaction rolls back
            // both inserts.
            await transaction.CommitAsync(cancellationToken);
        });

        // UsedByCount is 1 because this call writes exactly one usage row for the new schema.
        return new SharedSchemaDetailDto(
            sharedSchema.PublicId,
            sharedSchema.Name,
            sharedSchema.Description,
            sharedSchema.JsonSchema,
            sharedSchema.Version,
            UsedByCount: 1,
            sharedSchema.CreatedAt,
            sharedSchema.ModifiedAt,
            Convert.ToBase64String(sharedSchema.RowVersion));
    }
}
