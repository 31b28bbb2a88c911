/*
 * Adds a header to a response component of an API specification and returns it as a DTO. Handle
 * first resolves the project, spec and component through GetResponseComponentWithSpecAsync, which
 * also refuses components tied to an immutable version. It then parses the schema type, picks the
 * next sort order, optionally links a header component, saves the header, and publishes a change
 * event when the component belongs to a version. The project is read from ProjectsDbContext; every
 * other read and the write use ApiDesignDbContext.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.AddResponseComponentHeader;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class AddResponseComponentHeaderCommandHandler : ICommandHandler<AddResponseComponentHeaderCommand, ResponseHeaderDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public AddResponseComponentHeaderCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        ICurrentUserService currentUser,
        IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task<ResponseHeaderDto> Handle(AddResponseComponentHeaderCommand request, CancellationToken cancellationToken)
    {
        // Resolution runs before the schema type is checked, so a not-found or immutable-version
        // error wins over an invalid SchemaType.
        var (componentId, specId, projectId, componentSpecVersionId) = await GetResponseComponentWithSpecAsync(
            request.OrganizationId, request.ProjectPublicId, request.SpecPublicId, request.ResponseComponentPublicId, cancellationToken);

        // Matching ignores case, so any casing of a SchemaType member name is accepted.
        if (!Enum.TryParse<SchemaType>(request.SchemaType, ignoreCase: true, out var schemaType))
            throw new ValidationException("Invalid SchemaType.", "INVALID_SCHEMA_TYPE");

        // The cast to int? lets MaxAsync yield null on a component with no headers, and the -1
        // fallback gives the first header order 0; with existing orders 0, 1 and 2 the new header
        // gets 3.
        var maxOrder = await _dbContext.ResponseHeaders
            .Where(rh => rh.ResponseComponentId == componentId)
            .MaxAsync(rh => (int?)rh.SortOrder, cancellationToken) ?? -1;

        long? headerComponentId = null;
        Guid? headerComponentPublicId = null;
        string? headerComponentName = null;

        // A linked header component must be undeleted and belong to this spec, this project or
        // this organization; any one of the three is enough.
        if (request.HeaderComponentPublicId.HasValue)
        {
            var hc = await _dbContext.HeaderComponents
                .Where(hc => hc.PublicId == request.HeaderComponentPublicId.Value && !hc.IsDeleted
                    && (hc.ApiSpecificationId == specId || hc.ProjectId == projectId || hc.OrganizationId == request.OrganizationId))
                .Select(hc => new { hc.Id, hc.PublicId, hc.Name })
                .FirstOrDefaultAsync(cancellationToken)
                ?? throw new NotFoundException("Header component not found.", "HEADER_COMPONENT_NOT_FOUND");

            headerComponentId = hc.Id;
            headerComponentPublicId = hc.PublicId;
            headerComponentName = hc.Name;
        }

        // The header is attached to the component rather than to an endpoint response, so
        // endpointResponseId stays null.
        var responseHeader = ResponseHeader.Create(
            endpointResponseId: null,
            responseComponentId: componentId,
            name: request.Name,
            schemaType: schemaType,
            required: request.Required,
            description: request.Description,
            schemaFormat: request.SchemaFormat,
            example: request.Example, headerComponentId: headerComponentId, sortOrder: maxOrder + 1);

        _dbContext.ResponseHeaders.Add(responseHeader);
        // The save happens before publishing, so if it throws, no change event is sent.
        await _dbContext.SaveChangesAsync(cancellationToken);

        if (componentSpecVersionId is not null)
        {
            var versionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == componentSpecVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);

            // When no version row matches, FirstOrDefaultAsync returns Guid.Empty and publishing
            // is skipped. The event carries the current user's SignalR connection id.
            if (versionPublicId != Guid.Empty)
                await _publisher.Publish(new EntityChangedIntegrationEvent(versionPublicId, "responseComponent", request.ResponseComponentPublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
        }

        // The schema type goes out as the lowercased enum name.
        return new ResponseHeaderDto(responseHeader.PublicId, responseHeader.Name, responseHeader.Required,
            responseHeader.SchemaType.ToString().ToLowerInvariant(), responseHeader.SchemaFormat,
            responseHeader.Description, responseHeader.Example, headerComponentPublicId, headerComponentName, responseHeader.SortOrder);
    }

    /// <summary>
    /// Each lookup is scoped by the id found in the step before it, so a spec from another project
    /// or a component from another spec ends in a not-found error rather than a match.
    /// </summary>
    private async Task<(long ComponentId, long SpecId, long ProjectId, long? ComponentSpecVersionId)> GetResponseComponentWithSpecAsync(
        long organizationId,
        Guid projectPublicId,
        Guid specPublicId,
        Guid responseComponentPublicId,
        CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId && p.OrganizationId == organizationId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var component = await _dbContext.ResponseComponents
            .Where(rc => rc.PublicId == responseComponentPublicId && rc.ApiSpecificationId == spec.Id && !rc.IsDeleted)
            .Select(rc => new { rc.Id, rc.SpecVersionId })
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Response component not found.", "RESPONSE_COMPONENT_NOT_FOUND");

        // Versionless components skip the check. If the version row is missing, version is null,
        // the pattern does not match, and the change goes ahead.
        if (component.SpecVersionId is not null)
        {
            var version = await _dbContext.SpecVersions
                .Where(v => v.Id == component.SpecVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(ct);

            if (version is { IsMutable: false })
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        // The version id is passed back so Handle can decide whether to publish without loading
        // the component again.
        return (component.Id, spec.Id, project.Id, component.SpecVersionId);
    }
}
