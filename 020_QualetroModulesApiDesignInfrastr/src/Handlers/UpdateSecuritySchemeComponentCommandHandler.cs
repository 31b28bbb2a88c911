/*
 * Applies an edit to one security scheme component inside a version of an API specification. Each
 * lookup is scoped by the internal id found in the step before: project, then spec, then version,
 * then component, so an id from another project or spec is reported as not found. The client's
 * expected row version is set as the original value before saving, so the save is checked against
 * the row version the client last saw. Enum parsing and the camel-case mapping reuse static
 * helpers on CreateSecuritySchemeComponentCommandHandler, which keeps create and update in step.
 * After a successful save, a change event is published and a detail DTO is built from the tracked
 * entity.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

using MediatR;
using Qualetro.Modules.ApiDesign.Application.Commands.SecuritySchemeComponents;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Events;
using Qualetro.Modules.ApiDesign.Infrastructure.Data;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Projects.Infrastructure.Data;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Exceptions;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// Handler for UpdateSecuritySchemeComponentCommand.
/// </summary>
public class UpdateSecuritySchemeComponentCommandHandler : ICommandHandler<UpdateSecuritySchemeComponentCommand, SecuritySchemeComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    /// <summary>
    /// Used only to turn the project's public id into the internal project id that scopes the spec
    /// query.
    /// </summary>
    private readonly ProjectsDbContext _projectsDbContext;
    /// <summary>
    /// Publishes the change event, and only after SaveChangesAsync has completed, so listeners
    /// never hear of an edit that failed to save.
    /// </summary>
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public UpdateSecuritySchemeComponentCommandHandler(ApiDesignDbContext dbContext, ProjectsDbContext projectsDbContext, IPublisher publisher, ICurrentUserService currentUser)
    {
        this._dbContext = dbContext;
        this._projectsDbContext = projectsDbContext;
        this._publisher = publisher;
        this._currentUser = currentUser;
    }

    /// <summary>
    /// Handles the UpdateSecuritySchemeComponentCommand.
    /// </summary>
    public async Task<SecuritySchemeComponentDetailDto> Handle(
        UpdateSecuritySchemeComponentCommand request,
        CancellationToken cancellationToken)
    {
        // Every later query depends on this projectId, so a spec from a different project or
        // organization fails the spec lookup below.
        var projectId = await this._projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId,
            request.OrganizationId,
            cancellationToken);

        // Get the API specification and validate project ownership
        var spec = await this._dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        // The spec query filters on projectId too, so null covers both a missing spec and a spec
        // that belongs to another project.
        if (spec == null)
        {
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");
        }

        // Get the version and validate it belongs to the spec, project, and is mutable
        var version = await this._dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
        {
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");
        }

        // IsMutable comes from the projected row; published or deprecated versions are rejected
        // here, before the component is loaded or changed.
        if (!version.IsMutable)
        {
            throw new ConflictException(
                "Published or deprecated versions cannot be modified.",
                "VERSION_IMMUTABLE");
        }

        // Get the existing security scheme component
        var securitySchemeComponent = await this._dbContext.SecuritySchemeComponents
            .FirstOrDefaultAsync(sc =>
                sc.PublicId == request.SecuritySchemeComponentPublicId &&
                sc.ApiSpecificationId == spec.Id &&
                sc.SpecVersionId == version.Id &&
                !sc.IsDeleted,
                cancellationToken);

        // Soft-deleted components are excluded by the query, so editing a deleted one gives the
        // same not-found error as an unknown id.
        if (securitySchemeComponent == null)
        {
            throw new NotFoundException("Security scheme component not found.", "SECURITY_SCHEME_COMPONENT_NOT_FOUND");
        }

        // Set the original RowVersion for optimistic concurrency
        this._dbContext.Entry(securitySchemeComponent).Property(e => e.RowVersion).OriginalValue = request.ExpectedRowVersion;

        // Check for duplicate name (excluding current component)
        var trimmedName = request.Name.Trim();
        // The component's own Id is excluded, so saving without renaming passes. For example, a
        // request name of "  oauth " is trimmed to "oauth" and conflicts only if another
        // non-deleted component in the same version already has that name.
        var duplicateExists = await this._dbContext.SecuritySchemeComponents
            .AnyAsync(sc =>
                sc.ApiSpecificationId == spec.Id &&
                sc.SpecVersionId == version.Id &&
                sc.Name == trimmedName &&
                sc.Id != securitySchemeComponent.Id &&
                !sc.IsDeleted,
                cancellationToken);

        if (duplicateExists)
        {
            // The message uses the trimmed name, the same value the duplicate check compared.
            throw new ConflictException(
                $"Security scheme component '{trimmedName}' already exists in this version.",
                "SECURITY_SCHEME_COMPONENT_EXISTS");
        }

        // Parse enums
        var type = CreateSecuritySchemeComponentCommandHandler.ParseSecuritySchemeType(request.Type);
        // The location stays null unless the type is ApiKey and a non-blank location was sent. A
        // component changed to a different type therefore has a null location passed to Update.
        Domain.Enums.ParameterLocation? apiKeyLocation = null;
        if (type == Domain.Enums.SecuritySchemeType.ApiKey && !string.IsNullOrWhiteSpace(request.ApiKeyLocation))
        {
            apiKeyLocation = CreateSecuritySchemeComponentCommandHandler.ParseParameterLocation(request.ApiKeyLocation);
        }

        // Update the component
        securitySchemeComponent.Update(
            request.Name,
            type,
            request.Description,
            request.Scheme,
            request.BearerFormat,
            request.ApiKeyName,
            apiKeyLocation,
            request.OpenIdConnectUrl,
            request.FlowsJson,
            $"#/components/securitySchemes/{trimmedName}");

        // The modifier id comes from the request, while the event below takes its connection id
        // from the current user service.
        securitySchemeComponent.SetModified(request.ModifierUserId);

        // Save changes
        await this._dbContext.SaveChangesAsync(cancellationToken);

        // Publish notification event for real-time updates
        await this._publisher.Publish(new EntityChangedIntegrationEvent(request.VersionPublicId, "securitySchemeComponent", securitySchemeComponent.PublicId, "updated", this._currentUser.SignalRConnectionId), cancellationToken);

        // Map to contract DTO
        return new SecuritySchemeComponentDetailDto(
            securitySchemeComponent.PublicId,
            securitySchemeComponent.Name,
            CreateSecuritySchemeComponentCommandHandler.MapSecuritySchemeTypeToCamelCase(securitySchemeComponent.Type),
            securitySchemeComponent.Scheme,
            securitySchemeComponent.Description,
            securitySchemeComponent.BearerFormat,
            securitySchemeComponent.ApiKeyName,
            securitySchemeComponent.ApiKeyLocation.HasValue
                ? CreateSecuritySchemeComponentCommandHandler.MapParameterLocationToCamelCase(securitySchemeComponent.ApiKeyLocation.Value)
                : null,
            securitySchemeComponent.OpenIdConnectUrl,
            securitySchemeComponent.FlowsJson,
            securitySchemeComponent.CreatedAt,
            securitySchemeComponent.ModifiedAt,
            Convert.ToBase64String(securitySchemeComponent.RowVersion));
    }
}
