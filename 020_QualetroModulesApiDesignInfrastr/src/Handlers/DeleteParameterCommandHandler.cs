/*
 * Deletes one parameter from an endpoint. The handler first resolves the project, specification
 * and endpoint from their public ids, each looked up inside its parent, and refuses the change if
 * the endpoint's spec version cannot be modified. It then deletes the parameter, saves, writes an
 * audit entry and, for version-bound endpoints, publishes a change event. The save comes before
 * the audit and the publish, so if either of those later calls throws, the deletion is already
 * stored.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.DeleteParameter;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using System.Text.Json;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.ApiDesign.Application.Services;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteParameterCommandHandler : ICommandHandler<DeleteParameterCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public DeleteParameterCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task Handle(DeleteParameterCommand request, CancellationToken cancellationToken)
    {
        // Every later query is scoped to this endpoint's id, so a parameter under another spec or
        // project gives NotFound.
        var (endpointId, endpointPublicId, apiSpecificationId, specVersionId) = await GetEndpointWithVersionAsync(
            request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, cancellationToken);

        // Endpoints with no spec version skip the mutability check entirely.
        if (specVersionId.HasValue)
        {
            var version = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(cancellationToken);
            // A missing version row yields null and is not treated as immutable, so the delete
            // goes ahead.
            if (version != null && !version.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // Turns off the filter named "Branch" so the parameter is found whatever that filter would
        // hide, matching the endpoint lookup.
        var param = await _dbContext.EndpointParameters
            .IgnoreQueryFilters(["Branch"])
            .Where(p => p.PublicId == request.ParameterPublicId && p.EndpointId == endpointId)
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Parameter not found.", "PARAMETER_NOT_FOUND");

        // Captured before Delete so the audit records the parameter as it was; the location enum
        // is stored as its name.
        var previous = new { param.Name, In = param.In.ToString() };
        param.Delete(request.DeleterUserId);
        // The deletion done by the entity's Delete call is persisted here, before any audit or
        // event work.
        await _dbContext.SaveChangesAsync(cancellationToken);
        // The actor name falls back to Email when Name is null; the payload serializes to
        // {"parameter":{"Name":…,"In":…}}.
        await _auditTrail.LogAsync(
            _currentUser.GetRequiredOrganizationId(),
            apiSpecificationId,
            "Endpoint", endpointPublicId,
            "parameter.deleted",
            request.DeleterUserId,
            _currentUser.Name ?? _currentUser.Email,
            null,
            JsonSerializer.Serialize(new { parameter = previous }),
            cancellationToken);

        if (specVersionId.HasValue)
        {
            // The version is read again just for its public id, which keys the event.
            var specPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
            // Guid.Empty is the default when no row is found, so no event is sent for a vanished
            // version.
            if (specPublicId != Guid.Empty)
                await _publisher.Publish(new EntityChangedIntegrationEvent(specPublicId, "endpoint", endpointPublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
        }
    }

    /// <summary>
    /// Each lookup filters by the id found one step earlier, so a spec id from another project
    /// fails with SPEC_NOT_FOUND. SpecVersionId comes back null for an endpoint not bound to a
    /// version.
    /// </summary>
    private async Task<(long EndpointId, Guid EndpointPublicId, long ApiSpecificationId, long? SpecVersionId)> GetEndpointWithVersionAsync(
        Guid projectPublicId,
        Guid specPublicId,
        Guid endpointPublicId,
        CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var endpoint = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new { e.Id, e.PublicId, e.ApiSpecificationId, e.SpecVersionId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        return (endpoint.Id, endpoint.PublicId, endpoint.ApiSpecificationId, endpoint.SpecVersionId);
    }
}
