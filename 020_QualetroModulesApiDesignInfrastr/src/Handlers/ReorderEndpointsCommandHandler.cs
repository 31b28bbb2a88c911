/*
 * Reorders a specification's endpoints by storing each listed endpoint's position in the request
 * list as its sort order. The handler resolves the project, then finds the spec within that
 * project. It loads every endpoint of the spec across branches and refuses the whole request if
 * any listed endpoint belongs to a version that is neither Draft nor Review. It then updates and
 * saves the endpoints, writes one audit entry, and publishes one change event per affected
 * version. Saving comes before auditing and publishing, so a failure in either of those still
 * leaves the new order stored.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.ReorderEndpoints;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
using System.Text.Json;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class ReorderEndpointsCommandHandler : ICommandHandler<ReorderEndpointsCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ICurrentUserService _currentUser;
    private readonly IAuditTrailService _auditTrail;
    private readonly IPublisher _publisher;

    public ReorderEndpointsCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, ICurrentUserService currentUser, IAuditTrailService auditTrail, IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _currentUser = currentUser;
        _auditTrail = auditTrail;
        _publisher = publisher;
    }

    public async Task Handle(ReorderEndpointsCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // The lookup is limited to this project's id, so a spec from another project is reported
        // as not found. Only Id and PublicId are read, for the endpoint filter, audit and events.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.PublicId })
            .FirstOrDefaultAsync(cancellationToken);
        
        if (spec == null) throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Fetch endpoints ignoring branch filter to ensure we get all, but we filter by spec first
        var allEndpoints = await _dbContext.Endpoints
            .IgnoreQueryFilters(new[] { "Branch" })
            .Where(e => e.ApiSpecificationId == spec.Id)
            .ToListAsync(cancellationToken);

        // Published and deprecated versions are immutable, so one listed endpoint of such a version
        // refuses the whole reorder before anything is saved.
        var listedVersionIds = allEndpoints
            .Where(e => e.SpecVersionId.HasValue && request.EndpointPublicIds.Contains(e.PublicId))
            .Select(e => e.SpecVersionId!.Value)
            .Distinct()
            .ToList();
        // One query checks all listed versions at once. When no listed endpoint has a version, the
        // list is empty, AnyAsync returns false, and nothing is blocked.
        if (await _dbContext.SpecVersions.AnyAsync(v => listedVersionIds.Contains(v.Id) && v.Status != VersionStatus.Draft && v.Status != VersionStatus.Review, cancellationToken))
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        var updatedEndpoints = new List<Domain.Entities.Endpoint>();
        // Sort order is the zero-based index in the request, so ids [B, A, C] give B 0, A 1 and C
        // 2. An id with no matching endpoint is skipped but still uses up its index, leaving a
        // gap. A repeated id is updated twice and ends at its last index.
        for (int i = 0; i < request.EndpointPublicIds.Count; i++)
        {
            var endpointPublicId = request.EndpointPublicIds[i];
            var endpoint = allEndpoints.FirstOrDefault(e => e.PublicId == endpointPublicId);
            if (endpoint != null)
            {
                endpoint.UpdateSortOrder(i);
                endpoint.SetModified(request.ModifierUserId);
                updatedEndpoints.Add(endpoint);
            }
        }

        await _dbContext.SaveChangesAsync(cancellationToken);

        // The logged count is the number of requested ids, including any that matched no endpoint.
        await _auditTrail.LogAsync(
            request.OrganizationId,
            spec.Id,
            "ApiSpecification",
            spec.PublicId,
            "endpoints.reordered",
            request.ModifierUserId,
            _currentUser.Name ?? _currentUser.Email,
            null,
            System.Text.Json.JsonSerializer.Serialize(new { count = request.EndpointPublicIds.Count }),
            cancellationToken);

        // Endpoints with no version are left out here, so they trigger no event.
        var groups = updatedEndpoints
            .Where(e => e.SpecVersionId.HasValue)
            .GroupBy(e => e.SpecVersionId!.Value)
            .ToList();

        if (groups.Count > 0)
        {
            var versionIds = groups.Select(g => g.Key).ToList();
            var versionPublicIds = await _dbContext.SpecVersions
                .Where(v => versionIds.Contains(v.Id))
                .ToDictionaryAsync(v => v.Id, v => v.PublicId, cancellationToken);

            foreach (var group in groups)
            {
                // A version id missing from the lookup is skipped silently rather than failing
                // after the save.
                if (!versionPublicIds.TryGetValue(group.Key, out var versionPublicId)) continue;
                
                // Each version gets one event, and it names only the first updated endpoint of its
                // group as the changed entity.
                await _publisher.Publish(
                    new EntityChangedIntegrationEvent(
                        versionPublicId,
                        "endpoint",
                        group.First().PublicId,
                        "updated",
                        _currentUser.SignalRConnectionId),
                    cancellationToken);
            }
        }
    }
}
