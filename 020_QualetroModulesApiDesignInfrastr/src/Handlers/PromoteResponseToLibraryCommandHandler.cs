/*
 * Copies a response component from an API specification into the project's shared component
 * library and records that the spec now uses the copy. The handler resolves the project, then
 * finds the spec and the live response within it. It finds or creates the project's library and
 * rejects a name already taken there. It then saves the shared response and its usage record in
 * one transaction and returns a detail DTO read from the saved entity.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.PromoteResponseToLibrary;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class PromoteResponseToLibraryCommandHandler : ICommandHandler<PromoteResponseToLibraryCommand, SharedResponseDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public PromoteResponseToLibraryCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SharedResponseDetailDto> Handle(PromoteResponseToLibraryCommand request, CancellationToken cancellationToken)
    {
        // Every later query is filtered by this internal project id, so a spec or library from
        // another project never matches.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the spec's Id is projected, since it is all the later queries and the usage record
        // need.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec is null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // Soft-deleted responses are excluded, so promoting a deleted response fails as not found.
        var response = await _dbContext.ResponseComponents
            .Where(r => r.PublicId == request.ResponsePublicId && r.ApiSpecificationId == spec.Id && !r.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        if (response == null)
        {
            throw new NotFoundException("Response component not found.", "RESPONSE_NOT_FOUND");
        }

        var library = await _dbContext.ComponentLibraries
            .Where(l => l.ProjectId == projectId && !l.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        // A missing library is created and saved here, outside the transaction below, so it stays
        // even if the promotion later fails.
        if (library == null)
        {
            library = ComponentLibrary.CreateForProject(projectId, "Shared Components");
            library.SetCreated(request.CreatorUserId);
            _dbContext.ComponentLibraries.Add(library);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        // The response name is trimmed before comparison, while stored shared names are compared
        // as they are, so " Error" and "Error" collide.
        var alreadyExists = await _dbContext.SharedResponses
            .AnyAsync(r => r.ComponentLibraryId == library.Id
                && r.Name == response.Name.Trim()
                && !r.IsDeleted, cancellationToken);

        if (alreadyExists)
        {
            throw new ConflictException($"A shared response named '{response.Name.Trim()}' already exists in the library.", "SHARED_RESPONSE_EXISTS");
        }

        var sharedResponse = SharedResponse.Create(
            library.Id,
            response.Name,
            response.Description,
            response.ContentType,
            response.SchemaJson,
            response.Headers,
            response.Example,
            response.RefPath);
        sharedResponse.SetCreated(request.CreatorUserId);

        // With a retrying execution strategy, EF Core requires a user-started transaction to run
        // inside ExecuteAsync, so the whole block can be replayed as a unit.
        var strategy = _dbContext.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            await using var transaction = await _dbContext.Database.BeginTransactionAsync(cancellationToken);
            _dbContext.SharedResponses.Add(sharedResponse);
            // The shared response is saved first because the usage record below takes
            // sharedResponse.Id.
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Takes the first Draft or Published version; when none exists the usage is still
            // recorded, with a null version id.
            var activeVersion = await _dbContext.SpecVersions
                .Where(v => v.ApiSpecificationId == spec.Id
                    && (v.Status == VersionStatus.Draft || v.Status == VersionStatus.Published)
                    && !v.IsDeleted)
                .Select(v => new { v.Id })
                .FirstOrDefaultAsync(cancellationToken);

            var usage = SharedComponentUsage.CreateForResponse(
                sharedResponse.Id,
                spec.Id,
                sharedResponse.Version,
                activeVersion?.Id);
            usage.SetCreated(request.CreatorUserId);
            _dbContext.SharedComponentUsages.Add(usage);
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Committing here writes the shared response and its usage together; if either save
            // throws, neither is kept.
            await transaction.CommitAsync(cancellationToken);
        });

        // The DTO is built from the tracked entity after saving, and RowVersion is sent as Base64
        // for later concurrency checks.
        return new SharedResponseDetailDto(
            sharedResponse.PublicId,
            sharedResponse.Name,
            sharedResponse.Description,
            sharedResponse.ContentType,
            sharedResponse.SchemaJson,
            sharedResponse.Headers,
            sharedResponse.Example,
            sharedResponse.Version,
            1,
            sharedResponse.CreatedAt,
            sharedResponse.ModifiedAt,
            Convert.ToBase64String(sharedResponse.RowVersion));
    }
}
