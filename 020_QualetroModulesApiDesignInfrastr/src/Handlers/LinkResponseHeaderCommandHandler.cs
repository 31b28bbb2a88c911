/*
 * Links a response header in an API specification to a reusable header component, then writes an
 * audit entry and publishes a change event. The handler first resolves the project and
 * specification ids from their public ids, then loads the header and the component, both scoped to
 * that specification. The link is saved before any auditing, and audit and event happen only when
 * the header belongs to an endpoint response. Every lookup that finds nothing throws
 * NotFoundException with a specific error code.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.LinkResponseHeader;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class LinkResponseHeaderCommandHandler : ICommandHandler<LinkResponseHeaderCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public LinkResponseHeaderCommandHandler(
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

    public async Task Handle(LinkResponseHeaderCommand request, CancellationToken cancellationToken)
    {
        // The organization id comes from the project row, and both it and the project id widen the
        // component search below.
        var (specId, projectId, orgId) = await GetSpecIdAsync(request.ProjectPublicId, request.SpecPublicId, cancellationToken);

        // Find response header
        var responseHeader = await _dbContext.ResponseHeaders
            .FirstOrDefaultAsync(rh => rh.PublicId == request.ResponseHeaderPublicId &&
                ((rh.EndpointResponseId != null && _dbContext.EndpointResponses.Any(r => r.Id == rh.EndpointResponseId && _dbContext.Endpoints.Any(e => e.Id == r.EndpointId && e.ApiSpecificationId == specId))) ||
                 (rh.ResponseComponentId != null && _dbContext.ResponseComponents.Any(rc => rc.Id == rh.ResponseComponentId && rc.ApiSpecificationId == specId))), cancellationToken)
            ?? throw new NotFoundException("Response header not found.", "RESPONSE_HEADER_NOT_FOUND");

        // Find header component
        var headerComponent = await _dbContext.HeaderComponents
            .Where(hc => hc.PublicId == request.HeaderComponentPublicId && !hc.IsDeleted &&
                (hc.ApiSpecificationId == specId || hc.ProjectId == projectId || hc.OrganizationId == orgId))
            .Select(hc => new { hc.Id, hc.Name })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");

        // Saving before the audit and publish steps means the link stays stored even if a later
        // step throws.
        responseHeader.LinkHeaderComponent(headerComponent.Id);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Audit entry + real-time notification
        var endpoint = await _dbContext.EndpointResponses.IgnoreQueryFilters(["Branch"])
            .Where(r => r.Id == responseHeader.EndpointResponseId)
            .Join(_dbContext.Endpoints, r => r.EndpointId, e => e.Id, (r, e) => new { e.PublicId, e.SpecVersionId })
            .FirstOrDefaultAsync(cancellationToken);
        // A header owned by a response component has a null EndpointResponseId, so the join finds
        // no row, endpoint is null, and both the audit entry and the event are skipped. Only the
        // filter named Branch is lifted for this lookup.
        if (endpoint != null && endpoint.PublicId != Guid.Empty)
        {
            // The actor name falls back to Email when Name is null. The audit details hold the
            // header and component names as JSON, and the old value is null.
            await _auditTrail.LogAsync(orgId, specId, "Endpoint", endpoint.PublicId,
                "response-header.linked", _currentUser.GetRequiredUserId(), _currentUser.Name ?? _currentUser.Email,
                null, JsonSerializer.Serialize(new { Header = responseHeader.Name, Component = headerComponent.Name }), cancellationToken);
            // An endpoint without a spec version still gets the audit entry but no event.
            if (endpoint.SpecVersionId.HasValue)
            {
                var specVersionPublicId = await _dbContext.SpecVersions
                    .Where(v => v.Id == endpoint.SpecVersionId!.Value)
                    .Select(v => v.PublicId)
                    .FirstOrDefaultAsync(cancellationToken);
                // FirstOrDefaultAsync returns Guid.Empty when no version row matches, so that case
                // publishes nothing.
                if (specVersionPublicId != Guid.Empty)
                    await _publisher.Publish(new EntityChangedIntegrationEvent(specVersionPublicId, "endpoint", endpoint.PublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
            }
        }
    }

    /// <summary>
    /// Returns the spec, project and organization ids together, despite the method name, so callers
    /// avoid a second project query.
    /// </summary>
    private async Task<(long SpecId, long ProjectId, long OrgId)> GetSpecIdAsync(Guid projectPublicId, Guid specPublicId, CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId)
            .Select(p => new { p.Id, p.OrganizationId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        // The spec must belong to the resolved project, so a spec public id from another project
        // gives SPEC_NOT_FOUND rather than a cross-project match.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        return (spec.Id, project.Id, project.OrganizationId);
    }
}
