/*
 * Returns one page of a project's non-deleted fixtures, optionally filtered by a tag, together
 * with the total number of matches. Linked schema public ids are resolved with one snapshot lookup
 * per distinct schema on the page, and the results are then mapped into list DTOs.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetFixtures;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class GetFixturesQueryHandler : IQueryHandler<GetFixturesQuery, FixtureListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IFixtureContentService _contentService;
    private readonly IApiDesignModule _apiDesign;

    public GetFixturesQueryHandler(
        TestingDbContext dbContext, ProjectsDbContext projectsDb, IFixtureContentService contentService,
        IApiDesignModule apiDesign)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _contentService = contentService;
        _apiDesign = apiDesign;
    }

    public async Task<FixtureListDto> Handle(GetFixturesQuery request, CancellationToken cancellationToken)
    {
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        var query = _dbContext.Fixtures.AsNoTracking()
            .Where(f => f.OwnerType == FixtureOwnerType.Project && f.OwnerId == projectId && !f.IsDeleted);

        if (!string.IsNullOrWhiteSpace(request.TagFilter))
        {
            // The filter value is trimmed, so " api " matches the tag "api".
            var tag = request.TagFilter.Trim();
            query = query.Where(f => f.Tags != null && f.Tags.Contains(tag));
        }

        // Counted before Skip/Take, so totalCount reflects all matches rather than the page size.
        var totalCount = await query.CountAsync(cancellationToken);
        // Ordering by name before paging keeps the Skip/Take windows in a stable order across
        // requests.
        var fixtures = await query.OrderBy(f => f.Name).Skip(request.Skip).Take(request.Take)
            .ToListAsync(cancellationToken);

        // PublicIds der verknuepften Schemas mit einem Aufruf je Schema aufloesen.
        var schemaPublicIds = new Dictionary<long, Guid>();
        // Distinct avoids repeat lookups. For example, page fixtures linking schemas 7, 7 and 9
        // cause two calls.
        foreach (var schemaId in fixtures.Where(f => f.LinkedSchemaId.HasValue).Select(f => f.LinkedSchemaId!.Value).Distinct())
        {
            var snapshot = await _apiDesign.GetSchemaSnapshotAsync(schemaId, cancellationToken);
            // Schemas whose snapshot cannot be found are left out of the map, so their fixtures
            // show a null schema public id.
            if (snapshot is not null)
            {
                schemaPublicIds[schemaId] = snapshot.PublicId;
            }
        }

        var dtos = fixtures.Select(f => FixtureHandlerHelpers.ToListDto(
            f, _contentService, f.LinkedSchemaId.HasValue && schemaPublicIds.TryGetValue(f.LinkedSchemaId.Value, out var pid) ? pid : null)).ToList();

        return new FixtureListDto(dtos, totalCount);
    }
}
