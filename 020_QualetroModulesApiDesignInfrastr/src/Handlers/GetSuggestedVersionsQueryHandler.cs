/*
 * Suggests version numbers for a specification. It resolves the project within the organization,
 * checks that the specification belongs to that project, and reads the version numbers of its
 * non-deleted versions. With no versions it suggests the initial version and sets the final flag.
 * If none of them parse as semantic versions, it returns the first stored string and suggests the
 * initial version. Otherwise it suggests successors of the highest parsed version.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetSuggestedVersions;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Domain.ValueObjects;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetSuggestedVersionsQueryHandler : IQueryHandler<GetSuggestedVersionsQuery, SuggestedVersionsDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetSuggestedVersionsQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<SuggestedVersionsDto> Handle(GetSuggestedVersionsQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Resolve specification public ID to internal ID and filter by project
        // (SpecVersion has no ProjectId, must filter via ApiSpecification)
        var spec = await _dbContext.ApiSpecifications
            .AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // Fetch all assigned version numbers
        var versions = await _dbContext.SpecVersions
            .AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id && !v.IsDeleted)
            .Select(v => v.VersionNumber)
            .ToListAsync(cancellationToken);

        // With no versions, the latest, minor and major slots stay null and the final flag is
        // true, which no other path returns.
        if (versions.Count == 0)
        {
            return new SuggestedVersionsDto(null, SemanticVersion.Initial.ToString(), null, null, true);
        }

        // Strings that fail to parse are dropped. For example, ["1.2.0", "draft"] keeps only
        // 1.2.0.
        var semVers = versions
            .Select(v => SemanticVersion.TryParse(v, out var s) ? s : (SemanticVersion?)null)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .ToList();

        // The query sets no ordering, so which stored string First returns here is not fixed.
        if (semVers.Count == 0)
        {
             // All versions are non-semantic (e.g. "v1", "draft-v1")
             return new SuggestedVersionsDto(versions.First(), SemanticVersion.Initial.ToString(), null, null, false);
        }

        // Max uses SemanticVersion's own comparison. The tuple from GetNextVersions fills the
        // next, minor and major slots in that order.
        var latest = semVers.Max();
        var (next, minor, major) = latest.GetNextVersions();

        return new SuggestedVersionsDto(
            latest.ToString(),
            next.ToString(),
            minor.ToString(),
            major.ToString(),
            false
        );
    }
}
