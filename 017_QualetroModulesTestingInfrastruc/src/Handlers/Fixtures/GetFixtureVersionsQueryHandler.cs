/*
 * Returns the version history of one project-owned fixture, newest version first, with each
 * version's author given as a public identifier instead of an internal user id. The project is
 * resolved first from the organization and project public id, and that project's id scopes the
 * fixture lookup. The fixture's internal id then selects its versions. One batched identity-module
 * call covers all distinct authors, and the result is joined back onto each version in memory.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetFixtureVersions;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers.Fixtures;

public class GetFixtureVersionsQueryHandler : IQueryHandler<GetFixtureVersionsQuery, FixtureVersionListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDb;
    private readonly IIdentityModule _identityModule;

    public GetFixtureVersionsQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDb, IIdentityModule identityModule)
    {
        _dbContext = dbContext;
        _projectsDb = projectsDb;
        _identityModule = identityModule;
    }

    public async Task<FixtureVersionListDto> Handle(GetFixtureVersionsQuery request, CancellationToken cancellationToken)
    {
        // The fixture query below depends on this id, so this lookup has to run first.
        var projectId = await FixtureHandlerHelpers.ResolveProjectIdAsync(
            _projectsDb, request.OrganizationId, request.ProjectPublicId, cancellationToken);

        // Only the internal Id is projected. A fixture that is soft-deleted, organization-owned or
        // in another project gets the same NotFound as one that does not exist.
        var fixture = await _dbContext.Fixtures.AsNoTracking()
            .Where(f => f.PublicId == request.FixturePublicId && f.OwnerType == FixtureOwnerType.Project && f.OwnerId == projectId && !f.IsDeleted)
            .Select(f => new { f.Id })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Fixture not found.", "FIXTURE_NOT_FOUND");

        // Sorted by VersionNumber descending, so versions 1, 2 and 3 come back as 3, 2, 1.
        var versions = await _dbContext.FixtureVersions.AsNoTracking()
            .Where(v => v.FixtureId == fixture.Id)
            .OrderByDescending(v => v.VersionNumber)
            .Select(v => new
            {
                v.VersionNumber,
                v.Format,
                v.ContentRaw,
                v.ContentJson,
                v.CreatedAt,
                v.CreatedBy
            })
            .ToListAsync(cancellationToken);

        // Resolve author PublicIds
        var authorUserIds = versions.Where(v => v.CreatedBy.HasValue).Select(v => v.CreatedBy!.Value).Distinct().ToList();
        Dictionary<long, Guid> authorPublicIds;
        // When no version records an author, for example when every CreatedBy is null, the
        // identity call is skipped and an empty map is used.
        if (authorUserIds.Count > 0)
        {
            var users = await _identityModule.GetUsersByIdsAsync(authorUserIds, cancellationToken);
            // The map is keyed by internal user id so each version's CreatedBy can be looked up
            // directly.
            authorPublicIds = users.ToDictionary(u => u.Id, u => u.PublicId);
        }
        else
        {
            authorPublicIds = [];
        }

        var items = versions.Select(v =>
        {
            // When CreatedBy is null, or the identity module returned no user with that id, the
            // author reference is null and the version is still listed.
            Guid? authorReferenceId = v.CreatedBy is { } userId && authorPublicIds.TryGetValue(userId, out var pid)
                ? pid
                : null;
            return new FixtureVersionDto(
                v.VersionNumber,
                v.Format,
                v.ContentRaw,
                v.ContentJson,
                v.CreatedAt,
                authorReferenceId);
        }).ToList();

        return new FixtureVersionListDto(items);
    }
}
