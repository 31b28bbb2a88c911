/*
 * Removes one security scheme assignment from an endpoint, refusing the change when the endpoint's
 * spec version is immutable. Handle first resolves the endpoint through its project and
 * specification, checks the version, and loads the assignment and the scheme's name. It then
 * deletes the assignment and saves. After the save it writes an audit entry with the scheme name.
 * When the endpoint belongs to a version, it also publishes a change event keyed by that version's
 * public id.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.RemoveEndpointSecurityScheme;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class RemoveEndpointSecuritySchemeCommandHandler
    : ICommandHandler<RemoveEndpointSecuritySchemeCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public RemoveEndpointSecuritySchemeCommandHandler(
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

    public async Task Handle(RemoveEndpointSecuritySchemeCommand request, CancellationToken cancellationToken)
    {
        // Throws NotFoundException when the project, specification or endpoint does not match the
        // route ids, so nothing below runs for a mismatched path.
        var (endpointId, endpointPublicId, specId, specVersionId) = await GetEndpointWithVersionAsync(
            request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, cancellationToken);

        // An endpoint with no version id skips the mutability check. A version id whose row is not
        // found (ver is null) is also allowed through.
        if (specVersionId.HasValue)
        {
            var ver = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(cancellationToken);
            if (ver != null && !ver.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // The branch query filter is bypassed, so the assignment is found whatever branch it sits
        // on. Assignments already flagged deleted are excluded, so a second removal of the same id
        // gets a not-found error.
        var endpointSecurityScheme = await _dbContext.EndpointSecuritySchemes
            .IgnoreQueryFilters(["Branch"])
            .FirstOrDefaultAsync(
                ess => ess.PublicId == request.EndpointSecuritySchemePublicId
                     && ess.EndpointId == endpointId
                     && !ess.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Endpoint security scheme assignment not found.", "ENDPOINT_SECURITY_SCHEME_NOT_FOUND");

        // The name is read before the deletion so the audit details can still carry it. It is null
        // if no component row matches.
        var schemeName = await _dbContext.SecuritySchemeComponents
            .Where(s => s.Id == endpointSecurityScheme.SecuritySchemeComponentId)
            .Select(s => s.Name)
            .FirstOrDefaultAsync(cancellationToken);

        endpointSecurityScheme.Delete(request.DeleterUserId);
        // The audit entry and the event below run only after this save succeeds. If either of them
        // throws, the deletion is already stored.
        await _dbContext.SaveChangesAsync(cancellationToken);

        await _auditTrail.LogAsync(
            _currentUser.GetRequiredOrganizationId(),
            specId,
            "Endpoint",
            endpointPublicId,
            "security-scheme.removed",
            request.DeleterUserId,
            _currentUser.Name ?? _currentUser.Email,
            changedFields: null,
            details: JsonSerializer.Serialize(new { SecurityScheme = new { Name = schemeName } }),
            cancellationToken);

        if (specVersionId.HasValue)
        {
            // The version's public id is queried again because GetEndpointWithVersionAsync returns
            // only the internal version id.
            var specPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == specVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
            // FirstOrDefaultAsync yields Guid.Empty when no version row matches, so no event is
            // published in that case.
            if (specPublicId != Guid.Empty)
                await _publisher.Publish(
                    new EntityChangedIntegrationEvent(specPublicId, "endpoint", endpointPublicId, "updated", _currentUser.SignalRConnectionId),
                    cancellationToken);
        }
    }

    /// <summary>
    /// Each lookup is filtered by the id found in the step before it. An endpoint that exists under
    /// another specification or project is therefore reported as not found. The returned SpecId is
    /// the endpoint's ApiSpecificationId, which equals the matched spec's id.
    /// </summary>
    private async Task<(long EndpointId, Guid EndpointPublicId, long SpecId, long? SpecVersionId)> GetEndpointWithVersionAsync(
        Guid projectPublicId, Guid specPublicId, Guid endpointPublicId, CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var endpoint = await _dbContext.Endpoints.IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .Select(e => new
            {
                e.Id,
                e.PublicId,
                e.ApiSpecificationId,
                e.SpecVersionId
            })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");

        return (endpoint.Id, endpoint.PublicId, endpoint.ApiSpecificationId, endpoint.SpecVersionId);
    }
}
