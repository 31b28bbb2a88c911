/*
 * Returns one API specification's versioning settings together with its aliased versions. It first
 * resolves the internal project id from the project's public id and the organization, then looks
 * up the specification by public id within that project and throws not found when none matches.
 * Afterward it reads the specification's versions by its internal id.
 */
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Queries.GetVersioningStrategy;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class GetVersioningStrategyQueryHandler : IQueryHandler<GetVersioningStrategyQuery, VersioningStrategyDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;

    public GetVersioningStrategyQueryHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
    }

    public async Task<VersioningStrategyDetailDto> Handle(GetVersioningStrategyQuery request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Matching on the project id as well as the public id means a specification in another
        // project is treated as not found. Only the id and the strategy are selected.
        var spec = await _dbContext.ApiSpecifications.AsNoTracking()
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, VersioningStrategy = s.VersioningStrategy })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("Specification not found.", "SPEC_NOT_FOUND");

        // A specification with no strategy still succeeds: the strategy is null, and its aliases
        // are returned as usual.
        var versioningStrategyDto = spec.VersioningStrategy != null 
            ? new VersioningStrategyDto(
                spec.VersioningStrategy.StrategyType,
                spec.VersioningStrategy.ParameterName,
                spec.VersioningStrategy.UrlPattern,
                spec.VersioningStrategy.DefaultBehavior,
                spec.VersioningStrategy.StrictMode)
            : null;

        // Versions without an alias and deleted versions are left out. The rest are sorted by
        // alias text.
        var aliases = await _dbContext.SpecVersions.AsNoTracking()
            .Where(v => v.ApiSpecificationId == spec.Id && v.Alias != null && !v.IsDeleted)
            .OrderBy(v => v.Alias)
            .Select(v => new VersionAliasDto(v.PublicId, v.VersionNumber, v.Alias!,
                v.Status, v.SunsetAt))
            .ToListAsync(cancellationToken);

        return new VersioningStrategyDetailDto(versioningStrategyDto, aliases);
    }
}
