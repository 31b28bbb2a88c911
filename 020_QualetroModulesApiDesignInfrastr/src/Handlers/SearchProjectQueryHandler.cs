/*
 * Searches one project's API specifications and endpoints for a case-insensitive substring. It
 * first resolves the project's internal id from its public id and organization through the
 * projects context. It then runs two separate queries on the API design context with one shared
 * escaped LIKE pattern, each ordered and capped at the request's limit, and returns both hit lists
 * together.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.SearchProject;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class SearchProjectQueryHandler
    : IQueryHandler<SearchProjectQuery, ProjectSearchResultDto>
{
    /// <summary>
    /// SQL Server LIKE escape character paired with ESCAPE '\' on DbFunctions.Like.
    /// </summary>
    private const string LikeEscapeChar = "\\";

    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public SearchProjectQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<ProjectSearchResultDto> Handle(SearchProjectQuery request, CancellationToken cancellationToken)
    {
        // The project id is resolved before any search runs, so both queries below filter on the
        // internal id rather than the public one.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);
        var pattern = BuildContainsPattern(request.Query);

        // A specification matches on its name or its non-null description. The columns are lowered
        // in SQL and the pattern is lowered in code, so matching ignores case.
        var specHits = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s =>
                s.ProjectId == projectId &&
                !s.IsDeleted &&
                (EF.Functions.Like(s.Name.ToLower(), pattern, LikeEscapeChar) ||
                 (s.Description != null && EF.Functions.Like(s.Description.ToLower(), pattern, LikeEscapeChar))))
            .OrderBy(s => s.Name)
            .Take(request.Limit)
            .Select(s => new SpecSearchHitDto(
                s.PublicId,
                s.Name,
                s.Version,
                s.Description))
            .ToListAsync(cancellationToken);

        // The join keeps only endpoints whose specification belongs to this project and is not
        // deleted, and it carries the specification name into each hit. The limit applies to each
        // list separately, so a result can hold up to twice the limit.
        var endpointRows = await _dbContext.Endpoints
            .AsNoTracking()
            .Where(e => !e.IsDeleted)
            .Join(
                _dbContext.ApiSpecifications.AsNoTracking().Where(s => s.ProjectId == projectId && !s.IsDeleted),
                e => e.ApiSpecificationId,
                s => s.Id,
                (e, s) => new { Endpoint = e, SpecName = s.Name })
            .Where(x =>
                EF.Functions.Like(x.Endpoint.Path.ToLower(), pattern, LikeEscapeChar) ||
                (x.Endpoint.Summary != null && EF.Functions.Like(x.Endpoint.Summary.ToLower(), pattern, LikeEscapeChar)) ||
                (x.Endpoint.OperationId != null && EF.Functions.Like(x.Endpoint.OperationId.ToLower(), pattern, LikeEscapeChar)))
            .OrderBy(x => x.Endpoint.Path)
            .Take(request.Limit)
            .Select(x => new EndpointSearchHitDto(
                x.Endpoint.PublicId,
                x.Endpoint.Path,
                x.Endpoint.Method,
                x.Endpoint.Summary,
                x.SpecName))
            .ToListAsync(cancellationToken);

        return new ProjectSearchResultDto(specHits, endpointRows);
    }

    /// <summary>Escapes <c>[</c> <c>%</c> <c>_</c> and <c>\</c> then wraps as a case-insensitive substring pattern (lowered in SQL).</summary>
    internal static string BuildContainsPattern(string query)
    {
        // The backslash must be escaped first, or the backslashes added for the other characters
        // would be doubled again. For example, "a_b\c" becomes "a\_b\\c".
        var normalized = query.ToLowerInvariant()
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal)
            .Replace("[", "\\[", StringComparison.Ordinal);

        // For example, "v1%" becomes "%v1\%%", which matches any value containing the literal text
        // "v1%".
        return $"%{normalized}%";
    }
}
