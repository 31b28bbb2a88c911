/*
 * Soft-deletes a security scheme component in one version of an API specification. The project,
 * specification, version and component are looked up in turn, each query scoped by the previous
 * result's internal id, so a component is reached only through its own project, spec and version.
 * A miss throws a NotFoundException with a code, and a version that is not mutable is refused
 * before the component is looked up. After saving, a change event is published.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.SecuritySchemeComponents;
using Qualetro.Modules.ApiDesign.Domain.Entities;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

public class DeleteSecuritySchemeComponentCommandHandler(
    ApiDesignDbContext dbContext,
    ProjectsDbContext projectsDbContext,
    IPublisher publisher,
    ICurrentUserService currentUser) : ICommandHandler<DeleteSecuritySchemeComponentCommand>
{
    public async Task Handle(DeleteSecuritySchemeComponentCommand request, CancellationToken cancellationToken)
    {
        var projectId = await projectsDbContext.RequireProjectIdAsync(request.ProjectPublicId, request.OrganizationId, cancellationToken);

        // Only the internal Id is projected, since it is needed just to scope the version and
        // component queries.
        var spec = await dbContext.ApiSpecifications.Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId).Select(s => new { s.Id }).FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        var version = await dbContext.SpecVersions.Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id).Select(v => new { v.Id, v.IsMutable }).FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        // This check runs before the component lookup, so an immutable version yields a conflict
        // even when the component does not exist.
        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        // The !IsDeleted filter makes a repeated delete of the same component report not found.
        // The cast matches SpecVersionId, which is nullable.
        var securitySchemeComponent = await dbContext.SecuritySchemeComponents.FirstOrDefaultAsync(sc =>
            sc.PublicId == request.SecuritySchemeComponentPublicId &&
            sc.ApiSpecificationId == spec.Id &&
            sc.SpecVersionId == (long?)version.Id &&
            !sc.IsDeleted, cancellationToken)
            ?? throw new NotFoundException("Security scheme component not found.", "SECURITY_SCHEME_COMPONENT_NOT_FOUND");

        securitySchemeComponent.Delete(request.DeleterUserId);
        await dbContext.SaveChangesAsync(cancellationToken);

        // The event goes out only after SaveChangesAsync returns, so a failed save publishes
        // nothing. It carries the caller's SignalR connection id.
        await publisher.Publish(new EntityChangedIntegrationEvent(request.VersionPublicId, "securitySchemeComponent", securitySchemeComponent.PublicId, "deleted", currentUser.SignalRConnectionId), cancellationToken);
    }
}
