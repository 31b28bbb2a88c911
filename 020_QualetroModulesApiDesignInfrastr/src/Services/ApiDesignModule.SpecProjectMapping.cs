/*
 * Looks up which API specification each endpoint belongs to, and which project each of an
 * organization's specifications belongs to. The first method uses one database query that joins
 * endpoints to specifications. The second reads projects and specifications from two separate
 * database contexts and combines them in memory. Neither method tracks changes, and each returns
 * an empty dictionary early when there is nothing to look up.
 */
using Microsoft.EntityFrameworkCore;

using Qualetro.Modules.ApiDesign.Contracts;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
  public async Task<IReadOnlyDictionary<long, EndpointSpecInfoDto>> GetSpecInfoByEndpointIdsAsync(
    IReadOnlyCollection<long> endpointIds,
    CancellationToken cancellationToken = default)
  {
    // An empty id list returns at once without touching the database.
    if (endpointIds.Count == 0)
      return new Dictionary<long, EndpointSpecInfoDto>();

    // The inner join skips deleted endpoints and endpoints whose specification is deleted or
    // missing, so the result may have fewer keys than the ids given.
    return await _dbContext.Endpoints.AsNoTracking()
      .Where(e => endpointIds.Contains(e.Id) && !e.IsDeleted)
      .Join(_dbContext.ApiSpecifications.AsNoTracking().Where(s => !s.IsDeleted),
        e => e.ApiSpecificationId,
        s => s.Id,
        (e, s) => new
        {
          EndpointId = e.Id,
          Info = new EndpointSpecInfoDto(s.Id, s.PublicId, s.Name, e.Method.ToString().ToLowerInvariant(), e.Path)
        })
      .ToDictionaryAsync(x => x.EndpointId, x => x.Info, cancellationToken);
  }
  public async Task<IReadOnlyDictionary<long, SpecProjectMappingDto>> GetSpecProjectMappingAsync(
    long organizationId,
    CancellationToken cancellationToken = default)
  {
    // Projects come from a separate context, so they are loaded first and their ids are used to
    // filter specifications.
    var projects = await _projectsDbContext.Projects.AsNoTracking()
      .Where(p => p.OrganizationId == organizationId && !p.IsDeleted)
      .Select(p => new { p.Id, p.PublicId, p.Name, p.Slug, p.CreatedBy })
      .ToListAsync(cancellationToken);

    if (projects.Count == 0)
      return new Dictionary<long, SpecProjectMappingDto>();

    var projectIds = projects.Select(p => p.Id).ToList();
    var projectById = projects.ToDictionary(p => p.Id);

    var specs = await _dbContext.ApiSpecifications.AsNoTracking()
      .Where(s => projectIds.Contains(s.ProjectId) && !s.IsDeleted)
      .Select(s => new { s.Id, s.PublicId, s.Name, s.ProjectId, LastModifiedAt = s.ModifiedAt ?? s.CreatedAt })
      .ToListAsync(cancellationToken);

    return specs.ToDictionary(
      s => s.Id,
      s =>
      {
        // This lookup cannot miss, because specifications were filtered to exactly these project
        // ids.
        var project = projectById[s.ProjectId];
        return new SpecProjectMappingDto(s.Id, s.PublicId, s.Name, project.Id, project.PublicId, project.Name, project.Slug, project.CreatedBy, s.LastModifiedAt);
      });
  }
}
