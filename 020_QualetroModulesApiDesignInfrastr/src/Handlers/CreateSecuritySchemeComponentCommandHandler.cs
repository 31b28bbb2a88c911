/*
 * Creates a security scheme component inside a mutable version of an API specification and returns
 * its detail DTO. The handler resolves the project, then checks in turn that the specification
 * belongs to that project, that the version belongs to the specification and is still mutable, and
 * that no undeleted component with the same trimmed name exists in that version. It then parses
 * the type and optional API key location strings into enums, saves the component with its
 * reference path, and publishes a change event carrying the caller's SignalR connection id.
 * Finally it maps the saved entity back to camel-case strings for the response.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Qualetro.Modules.ApiDesign.Application.Commands.SecuritySchemeComponents;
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

public class CreateSecuritySchemeComponentCommandHandler
    : ICommandHandler<CreateSecuritySchemeComponentCommand, SecuritySchemeComponentDetailDto>
{
    private readonly ApiDesignDbContext _dbContext;
    private readonly ProjectsDbContext _projectsDbContext;
    private readonly IPublisher _publisher;
    private readonly ICurrentUserService _currentUser;

    public CreateSecuritySchemeComponentCommandHandler(
        ApiDesignDbContext dbContext,
        ProjectsDbContext projectsDbContext,
        IPublisher publisher,
        ICurrentUserService currentUser)
    {
        _dbContext = dbContext;
        _projectsDbContext = projectsDbContext;
        _publisher = publisher;
        _currentUser = currentUser;
    }

    public async Task<SecuritySchemeComponentDetailDto> Handle(
        CreateSecuritySchemeComponentCommand request, CancellationToken cancellationToken)
    {
        // The resolved project id scopes the specification query below, so a specification
        // belonging to another project is reported as not found.
        var projectId = await _projectsDbContext.RequireProjectIdAsync(
            request.ProjectPublicId, request.OrganizationId, cancellationToken);

        var spec = await _dbContext.ApiSpecifications
            .Where(s => s.PublicId == request.SpecPublicId && s.ProjectId == projectId)
            .Select(s => new { s.Id })
            .FirstOrDefaultAsync(cancellationToken);

        if (spec == null)
            throw new NotFoundException("API Specification not found.", "SPEC_NOT_FOUND");

        // The version must belong to the specification found above; only its id and mutability
        // flag are projected, since nothing else is needed.
        var version = await _dbContext.SpecVersions
            .Where(v => v.PublicId == request.VersionPublicId && v.ApiSpecificationId == spec.Id)
            .Select(v => new { v.Id, v.IsMutable })
            .FirstOrDefaultAsync(cancellationToken);

        if (version == null)
            throw new NotFoundException("Version not found.", "VERSION_NOT_FOUND");

        if (!version.IsMutable)
            throw new ConflictException("Published or deprecated versions cannot be modified.", "VERSION_IMMUTABLE");

        var versionId = version.Id;

        // The duplicate check compares the trimmed name, so a request for " bearerAuth " conflicts
        // with an existing "bearerAuth".
        var trimmedName = request.Name.Trim();

        // SpecVersionId is nullable, so versionId is cast to long? to compare like types;
        // soft-deleted components are excluded, which lets a deleted name be reused.
        var exists = await _dbContext.SecuritySchemeComponents
            .AnyAsync(sc => sc.ApiSpecificationId == spec.Id
                         && sc.SpecVersionId == (long?)versionId
                         && sc.Name == trimmedName
                         && !sc.IsDeleted, cancellationToken);

        if (exists)
            throw new ConflictException(
                $"Security scheme component '{trimmedName}' already exists in this version.",
                "SECURITY_SCHEME_COMPONENT_EXISTS");

        var schemeType = ParseSecuritySchemeType(request.Type);

        // A location is parsed only for apiKey schemes with a non-blank value; for every other
        // type, or a blank value, it stays null and any supplied location is ignored.
        ParameterLocation? apiKeyLocationEnum = null;
        if (schemeType == SecuritySchemeType.ApiKey && !string.IsNullOrWhiteSpace(request.ApiKeyLocation))
            apiKeyLocationEnum = ParseParameterLocation(request.ApiKeyLocation);

        var component = SecuritySchemeComponent.Create(
            apiSpecificationId: spec.Id,
            name: request.Name,
            type: schemeType,
            description: request.Description,
            scheme: request.Scheme,
            bearerFormat: request.BearerFormat,
            apiKeyName: request.ApiKeyName,
            apiKeyLocation: apiKeyLocationEnum,
            openIdConnectUrl: request.OpenIdConnectUrl,
            flowsJson: request.FlowsJson,
            specVersionId: versionId);

        component.SetCreated(request.CreatorUserId);
        // The reference path is built from the name as stored on the component, e.g. "bearerAuth"
        // gives "#/components/securitySchemes/bearerAuth".
        component.SetRefPath($"#/components/securitySchemes/{component.Name}");
        _dbContext.SecuritySchemeComponents.Add(component);
        // Saving before publishing means the event is only sent after the insert has succeeded.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The event is keyed by the version's public id, with the entity kind and action as fixed
        // strings.
        await _publisher.Publish(new EntityChangedIntegrationEvent(
            request.VersionPublicId,
            "securitySchemeComponent",
            component.PublicId,
            "created",
            _currentUser.SignalRConnectionId), cancellationToken);

        // The row version bytes are returned Base64-encoded.
        return new SecuritySchemeComponentDetailDto(
            component.PublicId,
            component.Name,
            MapSecuritySchemeTypeToCamelCase(component.Type),
            component.Scheme,
            component.Description,
            component.BearerFormat,
            component.ApiKeyName,
            component.ApiKeyLocation.HasValue ? MapParameterLocationToCamelCase(component.ApiKeyLocation.Value) : null,
            component.OpenIdConnectUrl,
            component.FlowsJson,
            component.CreatedAt,
            component.ModifiedAt,
            Convert.ToBase64String(component.RowVersion));
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so "apiKey", "APIKEY" and "apikey"
    /// all give ApiKey; any other value throws a ValidationException with the
    /// INVALID_SECURITY_SCHEME_TYPE code.
    /// </summary>
    internal static SecuritySchemeType ParseSecuritySchemeType(string type) =>
        type.ToLowerInvariant() switch
        {
            "http" => SecuritySchemeType.Http,
            "apikey" => SecuritySchemeType.ApiKey,
            "oauth2" => SecuritySchemeType.OAuth2,
            "openidconnect" => SecuritySchemeType.OpenIdConnect,
            _ => throw new ValidationException(
                $"Invalid security scheme type '{type}'. Valid values: http, apiKey, oAuth2, openIdConnect.",
                "INVALID_SECURITY_SCHEME_TYPE")
        };

    /// <summary>
    /// Same case-insensitive matching as the type parser, e.g. "Header" gives Header; unknown
    /// locations throw with the INVALID_API_KEY_LOCATION code.
    /// </summary>
    internal static ParameterLocation ParseParameterLocation(string location) =>
        location.ToLowerInvariant() switch
        {
            "path" => ParameterLocation.Path,
            "query" => ParameterLocation.Query,
            "header" => ParameterLocation.Header,
            "cookie" => ParameterLocation.Cookie,
            _ => throw new ValidationException(
                $"Invalid API key location '{location}'. Valid values: path, query, header, cookie.",
                "INVALID_API_KEY_LOCATION")
        };

    /// <summary>
    /// Reverses ParseSecuritySchemeType, giving strings that parse back to the same value; an enum
    /// value outside the four named falls back to its enum name.
    /// </summary>
    internal static string MapSecuritySchemeTypeToCamelCase(SecuritySchemeType type) =>
        type switch
        {
            SecuritySchemeType.Http => "http",
            SecuritySchemeType.ApiKey => "apiKey",
            SecuritySchemeType.OAuth2 => "oAuth2",
            SecuritySchemeType.OpenIdConnect => "openIdConnect",
            _ => type.ToString()
        };

    /// <summary>
    /// Reverses ParseParameterLocation; any unnamed value falls back to its enum name.
    /// </summary>
    internal static string MapParameterLocationToCamelCase(ParameterLocation location) =>
        location switch
        {
            ParameterLocation.Path => "path",
            ParameterLocation.Query => "query",
            ParameterLocation.Header => "header",
            ParameterLocation.Cookie => "cookie",
            _ => location.ToString()
        };
}
