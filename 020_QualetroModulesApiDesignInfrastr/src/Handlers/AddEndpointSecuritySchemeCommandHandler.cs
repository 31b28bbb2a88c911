/*
 * Attaches an existing security scheme component to an endpoint of an API specification and
 * returns the new assignment as a DTO. It first resolves the endpoint through its project and
 * specification. If the endpoint belongs to a spec version, it refuses changes when that version
 * is not mutable. It then checks that the scheme belongs to the same specification and is not
 * already assigned, and appends the new assignment after the highest sort order. After saving, it
 * writes an audit entry and, for versioned endpoints, publishes a change event.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.AddEndpointSecurityScheme;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Domain.Entities;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

/// <summary>
/// Validates and executes attachment of a security scheme component to an endpoint, enforcing uniqueness and append ordering.
/// </summary>
/// <remarks>Verifies IDOR boundaries, returns 404 when parent or security scheme components are missing, and returns 409 if already assigned.</remarks>
public class AddEndpointSecuritySchemeCommandHandler : ICommandHandler<AddEndpointSecuritySchemeCommand, EndpointSecuritySchemeDto>
{
    /// <summary>
    /// Projects live in a separate database context from the API design data, so project lookups
    /// use this context.
    /// </summary>
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public AddEndpointSecuritySchemeCommandHandler(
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

    /// <inheritdoc />
    public async Task<EndpointSecuritySchemeDto> Handle(AddEndpointSecuritySchemeCommand request, CancellationToken cancellationToken)
    {
        var endpoint = await GetEndpointAsync(request.ProjectPublicId, request.SpecPublicId, request.EndpointPublicId, cancellationToken);

        // If no version row matches, the projection is null and the change is allowed to proceed.
        if (endpoint.SpecVersionId.HasValue)
        {
            var isMutable = await _dbContext.SpecVersions
                .Where(v => v.Id == endpoint.SpecVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(cancellationToken);
            if (isMutable != null && !isMutable.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // The scheme must belong to the endpoint's own specification and not be soft-deleted; a
        // scheme from another specification gets the same 404 as a missing one.
        var securityScheme = await _dbContext.SecuritySchemeComponents
            .Where(s => s.PublicId == request.SecuritySchemeComponentPublicId && s.ApiSpecificationId == endpoint.ApiSpecificationId && !s.IsDeleted)
            .Select(s => new { s.Id, s.PublicId, s.Name, s.Type })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Security scheme component not found.", "SECURITY_SCHEME_NOT_FOUND");

        // Soft-deleted assignments are ignored here, so a previously removed scheme can be
        // assigned again.
        var existing = await _dbContext.EndpointSecuritySchemes
            .IgnoreQueryFilters(["Branch"])
            .AnyAsync(ess => ess.EndpointId == endpoint.Id && ess.SecuritySchemeComponentId == securityScheme.Id && !ess.IsDeleted, cancellationToken);

        if (existing)
            throw new ConflictException($"Security scheme '{securityScheme.Name}' is already assigned to this endpoint.", "SECURITY_SCHEME_ALREADY_ASSIGNED");

        // The cast to int? makes an empty set yield null rather than throw, giving -1 so the first
        // assignment gets sort order 0; with existing orders 0, 1 and 2 the new one gets 3.
        var maxSortOrder = await _dbContext.EndpointSecuritySchemes
            .IgnoreQueryFilters(["Branch"])
            .Where(ess => ess.EndpointId == endpoint.Id && !ess.IsDeleted)
            .MaxAsync(ess => (int?)ess.SortOrder, cancellationToken) ?? -1;

        // Null or empty scopes are stored as null, while the returned DTO and audit entry still
        // carry request.Scopes as given.
        var scopesJson = request.Scopes is { Length: > 0 }
            ? JsonSerializer.Serialize(request.Scopes)
            : null;

        var ess = EndpointSecurityScheme.Create(endpoint.Id, securityScheme.Id, scopesJson, maxSortOrder + 1);
        ess.SetCreated(request.CreatorUserId);
        _dbContext.EndpointSecuritySchemes.Add(ess);
        // The assignment is committed before auditing and publishing, so a failure in either later
        // step leaves the assignment saved.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The actor label falls back to the user's email when no name is available.
        await _auditTrail.LogAsync(
            _currentUser.GetRequiredOrganizationId(), endpoint.ApiSpecificationId,
            "Endpoint", endpoint.PublicId, "security-scheme.added",
            request.CreatorUserId, _currentUser.Name ?? _currentUser.Email, null,
            JsonSerializer.Serialize(new { schemeName = securityScheme.Name, schemeType = securityScheme.Type.ToString(), scopes = request.Scopes }),
            cancellationToken);

        if (endpoint.SpecVersionId.HasValue)
        {
            // FirstOrDefaultAsync returns Guid.Empty when no version row matches, and in that case
            // no event is published.
            var publicIdForEvent = await _dbContext.SpecVersions
                .Where(v => v.Id == endpoint.SpecVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
            if (publicIdForEvent != System.Guid.Empty)
                await _publisher.Publish(new EntityChangedIntegrationEvent(publicIdForEvent, "endpoint", endpoint.PublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
        }

        // The scheme type is lowercased for the response, whereas the audit entry keeps its
        // original casing.
        return new EndpointSecuritySchemeDto(
            ess.PublicId,
            securityScheme.PublicId,
            securityScheme.Name,
            securityScheme.Type.ToString().ToLowerInvariant(),
            request.Scopes,
            ess.SortOrder,
            System.Convert.ToBase64String(ess.RowVersion));
    }

    /// <summary>
    /// Resolves the endpoint step by step: project by public id, then a specification inside that
    /// project, then an endpoint inside that specification, throwing a distinct 404 at the first
    /// step that finds nothing. Only the endpoint query bypasses the Branch query filter.
    /// </summary>
    private async Task<Endpoint> GetEndpointAsync(System.Guid projectPublicId, System.Guid specPublicId, System.Guid endpointPublicId, CancellationToken ct)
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

        return await _dbContext.Endpoints.IgnoreQueryFilters(["Branch"])
            .Where(e => e.PublicId == endpointPublicId && e.ApiSpecificationId == spec.Id)
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Endpoint not found.", "ENDPOINT_NOT_FOUND");
    }
}
