/*
 * Publishes a spec version in a fixed order. It checks project edit rights, then loads the
 * project, then the specification within that project, then the version within that specification.
 * Each missing item throws a NotFoundException with its own code. After an optional
 * optimistic-concurrency check on the version, ISpecFreezeService.FreezeAsync changes the tracked
 * entities. One SaveChangesAsync persists them, and only after that are the post-freeze side
 * effects run.
 */
using Microsoft.EntityFrameworkCore;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.PublishSpecVersion;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Infrastructure.Services;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class PublishSpecVersionCommandHandler : ICommandHandler<PublishSpecVersionCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IResourceAuthorizationService _authService;
    private readonly ISpecFreezeService _freezeService;

    public PublishSpecVersionCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IResourceAuthorizationService authService,
        ISpecFreezeService freezeService)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _authService = authService;
        _freezeService = freezeService;
    }

    public async Task Handle(PublishSpecVersionCommand request, CancellationToken cancellationToken)
    {
        // Runs before any lookup, so the permission check takes effect before any existence check.
        await _authService.EnsureCanEditProjectAsync(request.ProjectPublicId, cancellationToken);

        // Projects only Id and OrganizationId, and skips soft-deleted projects, which then count
        // as not found.
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == request.ProjectPublicId && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(cancellationToken);

        if (project == null)
        {
            throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");
        }

        // Filtering by project.Id means a spec public id that belongs to another project is
        // reported as SPEC_NOT_FOUND.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == project.Id && !s.IsDeleted)
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
        {
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");
        }

        // Scoped to spec.Id. Unlike the project and spec queries, it has no IsDeleted filter.
        var version = await _dbContext.SpecVersions
            .FirstOrDefaultAsync(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id, cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // When a row version is given, it replaces the tracked original value. EF Core then
        // compares it at SaveChanges if RowVersion is mapped as a concurrency token. A null value
        // keeps the value just loaded, so no client-side staleness check happens.
        if (request.ExpectedRowVersion != null)
        {
            _dbContext.Entry(version).Property(v => v.RowVersion).OriginalValue = request.ExpectedRowVersion;
        }

        await _freezeService.FreezeAsync(
            spec,
            version,
            project.Id,
            request.ProjectPublicId,
            project.OrganizationId,
            request.PublishTarget,
            request.ModifierUserId,
            request.ImpactAcknowledged,
            cancellationToken);

        // FreezeAsync only changes entities tracked by _dbContext; nothing is stored until this
        // call.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Runs after the save, so side effects see committed state. If they throw, the freeze
        // stays saved. Here ProjectPublicId comes before project.Id, the reverse of the
        // FreezeAsync argument order.
        await _freezeService.RunPostFreezeSideEffectsAsync(
            spec,
            version,
            request.ProjectPublicId,
            project.Id,
            project.OrganizationId,
            request.PublishTarget,
            request.ModifierUserId,
            cancellationToken);
    }
}
