/*
 * Updates one response header after resolving the chain project, API specification and response
 * component, all scoped to the caller's organization. The project is read from the projects
 * context and the other records from the API design context. If the component belongs to a spec
 * version, an immutable version is rejected before anything is changed. The steps run in order:
 * resolve and check, find the header, parse the schema type, update, save, then publish an
 * integration event keyed by the version's public id with the caller's SignalR connection id.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.UpdateResponseComponentHeader;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class UpdateResponseComponentHeaderCommandHandler : ICommandHandler<UpdateResponseComponentHeaderCommand>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly ICurrentUserService _currentUser;
    private readonly IPublisher _publisher;

    public UpdateResponseComponentHeaderCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, ICurrentUserService currentUser, IPublisher publisher)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _currentUser = currentUser;
        _publisher = publisher;
    }

    public async Task Handle(UpdateResponseComponentHeaderCommand request, CancellationToken cancellationToken)
    {
        // This throws not found or conflict before the header is loaded, and the returned
        // component id then scopes the header lookup.
        var (componentId, componentSpecVersionId) = await GetResponseComponentIdAsync(request.OrganizationId, request.ProjectPublicId, request.SpecPublicId, request.ResponseComponentPublicId, cancellationToken);

        // Matching on the component id as well as the public id means a header under another
        // component is reported as not found instead of being edited.
        var responseHeader = await _dbContext.ResponseHeaders
            .FirstOrDefaultAsync(rh => rh.PublicId == request.ResponseHeaderPublicId && rh.ResponseComponentId == componentId, cancellationToken);

        if (responseHeader is null)
        {
            throw new NotFoundException("Response header not found.", "RESPONSE_HEADER_NOT_FOUND");
        }

        // The parse ignores case and comes after the header lookup, so a missing header is
        // reported even when the schema type is also invalid.
        if (!Enum.TryParse<SchemaType>(request.SchemaType, ignoreCase: true, out var schemaTypeEnum))
            throw new ValidationException("Invalid SchemaType.", "INVALID_SCHEMA_TYPE");

        responseHeader.Update(request.Name, schemaTypeEnum, request.Required, request.Description, request.SchemaFormat, request.Example);
        // The change is saved before publishing, so if saving throws, no event is sent.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Components without a spec version are updated but publish no event.
        if (componentSpecVersionId != null)
        {
            var versionPublicId = await _dbContext.SpecVersions
                .Where(v => v.Id == componentSpecVersionId.Value)
                .Select(v => v.PublicId)
                .FirstOrDefaultAsync(cancellationToken);
            // FirstOrDefaultAsync returns Guid.Empty when no version row matches, which skips the
            // event.
            if (versionPublicId != Guid.Empty)
            {
                await _publisher.Publish(new EntityChangedIntegrationEvent(versionPublicId, "responseComponent", request.ResponseComponentPublicId, "updated", _currentUser.SignalRConnectionId), cancellationToken);
            }
        }
    }

    /// <summary>
    /// This returns internal ids and throws on the first link of the chain that is not found.
    /// </summary>
    private async Task<(long ComponentId, long? SpecVersionId)> GetResponseComponentIdAsync(long organizationId, Guid projectPublicId, Guid specPublicId, Guid responseComponentPublicId, CancellationToken ct)
    {
        var project = await _projectsDbContext.Projects
            .Where(p => p.PublicId == projectPublicId && p.OrganizationId == organizationId)
            .Select(p => new { p.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Project not found.", "PROJECT_NOT_FOUND");

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == specPublicId && s.ProjectId == project.Id)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var component = await _dbContext.ResponseComponents
            .Where(rc => rc.PublicId == responseComponentPublicId && rc.ApiSpecificationId == spec.Id && !rc.IsDeleted)
            .Select(rc => new { rc.Id, rc.SpecVersionId })
            .FirstOrDefaultAsync(ct) ?? throw new NotFoundException("Response component not found.", "RESPONSE_COMPONENT_NOT_FOUND");

        if (component.SpecVersionId != null)
        {
            var isMutable = await _dbContext.SpecVersions
                .Where(v => v.Id == component.SpecVersionId.Value)
                .Select(v => new { v.IsMutable })
                .FirstOrDefaultAsync(ct);
            // A missing version row gives null and is allowed through. Only an existing version
            // whose IsMutable is false blocks the update.
            if (isMutable != null && !isMutable.IsMutable)
                throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");
        }

        return (component.Id, component.SpecVersionId);
    }
}
