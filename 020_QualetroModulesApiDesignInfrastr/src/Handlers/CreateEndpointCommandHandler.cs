/*
 * Creates an API endpoint inside a spec version. It resolves the project for the organization,
 * then finds the spec and version, both scoped to that project. It rejects immutable versions,
 * resolves the branch, and refuses a method+path or OperationId already used in the same spec,
 * version and branch. Only after every check passes does it save the endpoint. It then publishes a
 * change event, tries to publish a lifecycle event, writes an audit entry and returns a detail DTO
 * built from the saved entity.
 */
using System.Text.Json;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Qualetro.Modules.ApiDesign.Application.Commands.CreateEndpoint;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Domain.Governance;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class CreateEndpointCommandHandler : ICommandHandler<CreateEndpointCommand, EndpointDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// This second context is used only to turn the project's public id and organization id into
    /// the internal project id that filters the spec lookup.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly IAuditTrailService _auditTrail;
    private readonly ICurrentUserService _currentUser;
    private readonly ILogger<CreateEndpointCommandHandler> _logger;

    public CreateEndpointCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        IAuditTrailService auditTrail,
        ICurrentUserService currentUser,
        ILogger<CreateEndpointCommandHandler> logger)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _auditTrail = auditTrail;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task<EndpointDetailDto> Handle(CreateEndpointCommand request, CancellationToken cancellationToken)
    {
        var projectId = await _projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Look up the spec by BOTH opaque ids (PublicId + ProjectId) to prevent
        // cross-project id injection.
        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id, s.Name })
            .FirstOrDefaultAsync(cancellationToken);
        // A spec that exists but belongs to another project fails the project filter, so it raises
        // the same not-found error as a missing spec.
        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // Load version (mutability check). Branch qualification, when supplied,
        // must belong to this same spec — reject cross-spec branch injection.
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);
        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        // Only the IsMutable flag is checked here; the message's published/deprecated wording is
        // not tested directly by this handler.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        var versionId = version.Id;
        // The resolver receives both the version and spec ids, so any branch it returns is checked
        // against this spec. Its result also scopes both duplicate checks below.
        var branchId = await SpecBranchResolver.ResolveBranchIdAsync(_dbContext, request.BranchPublicId, versionId, spec.Id, cancellationToken);

        // Normalize path
        var normalizedPath = request.Path.StartsWith('/') ? request.Path : "/" + request.Path;

        // Check for duplicate method+path in the same version
        var duplicateExists = await _dbContext.Endpoints
            .IgnoreQueryFilters(["Branch"])
            .AnyAsync(e => e.ApiSpecificationId == spec.Id
                && e.SpecVersionId == versionId
                && e.BranchId == branchId
                && e.Path == normalizedPath
                && (int)e.Method == (int)request.Method, cancellationToken);

        // The "Branch" query filter is switched off, so the explicit BranchId comparison alone
        // decides the scope. Because the check uses the normalized path, "users" and "/users"
        // count as the same route. Method is compared through int casts of both enum values.
        if (duplicateExists)
            throw new ConflictException(
                $"Endpoint {request.Method} {normalizedPath} already exists in this version.",
                "ENDPOINT_EXISTS");

        // Check for duplicate OperationId in the same version (if supplied)
        if (!string.IsNullOrEmpty(request.OperationId))
        {
            // Runs only for a non-empty OperationId, so any number of endpoints may leave it null
            // or empty without conflicting.
            var operationIdExists = await _dbContext.Endpoints
                .IgnoreQueryFilters(["Branch"])
                .AnyAsync(e => e.ApiSpecificationId == spec.Id
                    && e.SpecVersionId == versionId
                    && e.BranchId == branchId
                    && e.OperationId == request.OperationId, cancellationToken);

            if (operationIdExists)
                throw new ConflictException(
                    $"OperationId '{request.OperationId}' already exists in this version.",
                    "OPERATIONID_EXISTS");
        }

        var endpoint = Endpoint.Create(
            spec.Id,
            request.Path,
            request.Method,
            request.Summary,
            request.Description,
            request.OperationId,
            versionId,
            branchId);

        endpoint.SetCreated(request.CreatorUserId);
        _dbContext.Endpoints.Add(endpoint);
        // Saving happens before any publishing or auditing. A failure after this point does not
        // undo the stored endpoint.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // This publish is not wrapped in a try block, so an exception here reaches the caller even
        // though the endpoint is already saved.
        await _publisher.Publish(
            new EntityChangedIntegrationEvent(
                request.VersionPublicId, "endpoint", endpoint.PublicId, "created",
                _currentUser.SignalRConnectionId),
            cancellationToken);

        // Lifecycle notification + timeline event
        try
        {
            // The name falls back first to Email and then to "Unknown". For example, a user with
            // no Name but an Email is shown by that email.
            var actorDisplayName = _currentUser.Name ?? _currentUser.Email ?? "Unknown";
            await _publisher.Publish(
                ApiDesignLifecycleEvent.EndpointCreated(
                    request.OrganizationId,
                    projectId,
                    request.ProjectPublicId,
                    request.CreatorUserId,
                    actorDisplayName,
                    request.SpecPublicId,
                    spec.Name,
                    request.VersionPublicId,
                    endpoint.PublicId,
                    endpoint.Method.ToString().ToUpperInvariant(),
                    endpoint.Path,
                    endpoint.Summary),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // The exception is swallowed after logging, so a failed lifecycle notification never
            // fails the create request.
            _logger.LogError(ex, "Failed to publish lifecycle event for endpoint creation");
        }

        // Unlike the lifecycle event, the actor name here has no "Unknown" fallback and may be
        // null. The old value is null because nothing existed before, and the new value is a small
        // JSON object with Method and Path.
        await _auditTrail.LogAsync(
            request.OrganizationId,
            spec.Id,
            "Endpoint",
            endpoint.PublicId,
            "created",
            request.CreatorUserId,
            _currentUser.Name ?? _currentUser.Email,
            null,
            JsonSerializer.Serialize(new { Method = endpoint.Method.ToString(), endpoint.Path }),
            cancellationToken);

        // The DTO is assembled from the in-memory entity after saving. Fields this handler does
        // not fill are passed as null or empty collections. RowVersion is sent as Base64 text.
        return new EndpointDetailDto(
            endpoint.PublicId,
            endpoint.Path,
            endpoint.Method,
            endpoint.Summary,
            endpoint.Description,
            endpoint.OperationId,
            null,
            endpoint.IsDeprecated,
            endpoint.SortOrder,
            [],
            null,
            [],
            [],
            endpoint.InternalNotes,
            endpoint.CreatedAt,
            endpoint.ModifiedAt,
            Convert.ToBase64String(endpoint.RowVersion),
            null);
    }
}
