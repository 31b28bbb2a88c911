/*
 * Returns one page of a project's test suites together with the project's total suite count,
 * reading from two database contexts. The project's public ID and organization are first turned
 * into an internal project ID through the projects context. The testing context is then queried
 * for the count, for the page itself, and for the public IDs of any folders those suites
 * reference, before the rows are shaped into DTOs.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.Testing.Application.Queries.GetTestSuites;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Infrastructure.Handlers;

public class GetTestSuitesQueryHandler : IQueryHandler<GetTestSuitesQuery, TestSuiteListDto>
{
    private readonly TestingDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetTestSuitesQueryHandler(TestingDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<TestSuiteListDto> Handle(GetTestSuitesQuery request, CancellationToken cancellationToken)
    {
        // This runs first because every later query filters on the internal ID it returns.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Name breaks ties between equal SortOrder values, so the rows kept by Skip and Take stay
        // consistent from one request to the next.
        var query = _dbContext.TestSuites
            .AsNoTracking()
            .Where(s => s.ProjectId == projectId)
            .OrderBy(s => s.SortOrder).ThenBy(s => s.Name);

        // The count runs on the unpaged query, so it covers every suite in the project, not just
        // the returned page.
        var totalCount = await query.CountAsync(cancellationToken);

        var suites = await query
            .Skip(request.Skip)
            .Take(request.Take)
            .Select(s => new
            {
                s.PublicId,
                s.Name,
                s.Description,
                s.Tags,
                TestCaseCount = s.TestCases.Count,
                s.AuthMode,
                s.AuthOverrideJson,
                s.TestSuiteFolderId,
                s.CreatedAt,
                s.ModifiedAt
            })
            .ToListAsync(cancellationToken);

        // Resolve folder IDs to public IDs
        var folderIds = suites
            .Where(s => s.TestSuiteFolderId.HasValue)
            .Select(s => s.TestSuiteFolderId!.Value)
            .Distinct()
            .ToList();

        // The folder query only runs when at least one suite on the page has a folder; otherwise
        // an empty lookup is used.
        var folderPublicIds = folderIds.Count > 0
            ? await _dbContext.TestSuiteFolders
                .AsNoTracking()
                .Where(f => folderIds.Contains(f.Id))
                .Select(f => new { f.Id, f.PublicId })
                .ToDictionaryAsync(f => f.Id, f => f.PublicId, cancellationToken)
            : new Dictionary<long, Guid>();

        // Tags are stored as JSON text, and a null or empty value becomes a null array. A folder
        // ID missing from the lookup also maps to null.
        var dtos = suites
            .Select(s => new TestSuiteDto(
                s.PublicId, s.Name, s.Description,
                string.IsNullOrEmpty(s.Tags) ? null : JsonSerializer.Deserialize<string[]>(s.Tags),
                s.TestCaseCount,
                s.AuthMode.ToString().ToLowerInvariant(),
                TestCaseAuthOverride.ExtractAuthType(s.AuthMode, s.AuthOverrideJson),
                s.CreatedAt, s.ModifiedAt,
                TestSuiteFolderId: s.TestSuiteFolderId.HasValue && folderPublicIds.TryGetValue(s.TestSuiteFolderId.Value, out var fpid) ? fpid : null))
            .ToList();

        return new TestSuiteListDto(dtos, totalCount);
    }
}
