/*
 * Returns the API specs that can be offered for a documentation version in a project. It resolves
 * the project's internal id first, then checks that the documentation belongs to that project and
 * that the version belongs to that documentation, with neither soft-deleted. A failure at either
 * check throws NotFoundException with its own code. Only after both pass does it ask the ApiDesign
 * contract for the project's specs.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Documentation.Application.Queries.GetAvailableSpecs;
using Qualetro.Modules.Documentation.Domain.Entities;
using Qualetro.Modules.Documentation.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Documentation.Infrastructure.Handlers;

public class GetAvailableSpecsQueryHandler(
    DocumentationDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IApiDesignSpecMetadata apiDesignModule) 
    : IQueryHandler<GetAvailableSpecsQuery, GetAvailableSpecsResult>
{
    private readonly DocumentationDbContext _dbContext = dbContext;
    private readonly ProjectsDbContext _projectsDbContext = projectsDbContext;
    private readonly IApiDesignSpecMetadata _apiDesignModule = apiDesignModule;

    public async Task<GetAvailableSpecsResult> Handle(
        GetAvailableSpecsQuery request,
        CancellationToken cancellationToken)
    {
        // The internal id is used to scope the documentation lookup and the spec fetch below.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, cancellationToken);

        // Only the Id column is projected, because the version check below needs nothing else.
        var documentation = await _dbContext.Documentations
            .AsNoTracking()
            .Where(d => d.PublicId == request.DocumentationPublicId && d.ProjectId == projectId && !d.IsDeleted)
            .Select(d => new { d.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Documentation not found.", "DOCUMENTATION_NOT_FOUND");

        // AnyAsync yields a bool, so `version` records existence only; the version row itself is
        // never loaded or used.
        var version = await _dbContext.DocVersions
            .AsNoTracking()
            .AnyAsync(
                v => v.PublicId == request.VersionPublicId && v.DocumentationId == documentation.Id && !v.IsDeleted,
                cancellationToken);

        if (!version)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // Fetch specs from ApiDesign module via contract
        var apiSpecs = await _apiDesignModule.GetProjectSpecsAsync(projectId, cancellationToken);

        // Each spec is copied field for field into a DTO, and the list is materialised before it
        // is wrapped in the result.
        var specs = apiSpecs.Select(s => new AvailableSpecDto(
            s.Id,
            s.Name,
            s.HasPublishedVersion,
            s.LatestPublishedVersionNumber)).ToList();

        return new GetAvailableSpecsResult(specs);
    }
}
