using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Represents a reusable security scheme under the OAS "components.securitySchemes" key; the
/// optional fields cover the different scheme types (HTTP scheme and bearer format, API key name
/// and location, OpenID Connect URL, OAuth2 flows as JSON).
/// Can be referenced from EndpointSecurityScheme.
/// </summary>
public class SecuritySchemeComponent : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public string Name { get; private set; } = null!;
    public SecuritySchemeType Type { get; private set; }
    public string? Description { get; private set; }
    public string? Scheme { get; private set; }
    public string? BearerFormat { get; private set; }
    public string? ApiKeyName { get; private set; }
    public ParameterLocation? ApiKeyLocation { get; private set; }
    public string? OpenIdConnectUrl { get; private set; }
    public string? FlowsJson { get; private set; }
    public string? RefPath { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private SecuritySchemeComponent() { }

    public static SecuritySchemeComponent Create(
        long apiSpecificationId,
        string name,
        SecuritySchemeType type,
        string? description = null,
        string? scheme = null,
        string? bearerFormat = null,
        string? apiKeyName = null,
        ParameterLocation? apiKeyLocation = null,
        string? openIdConnectUrl = null,
        string? flowsJson = null,
        long? specVersionId = null,
        string? refPath = null)
    {
        // Name must be non-blank and is stored trimmed, like the other components.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return new SecuritySchemeComponent
        {
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Name = name.Trim(),
            Type = type,
            Description = description?.Trim(),
            Scheme = scheme,
            BearerFormat = bearerFormat,
            ApiKeyName = apiKeyName,
            ApiKeyLocation = apiKeyLocation,
            OpenIdConnectUrl = openIdConnectUrl,
            FlowsJson = flowsJson,
            RefPath = refPath?.Trim()
        };
    }

    /// <summary>
    /// Overwrites every field; a null argument clears that field.
    /// </summary>
    public void Update(
        string name,
        SecuritySchemeType type,
        string? description,
        string? scheme,
        string? bearerFormat,
        string? apiKeyName,
        ParameterLocation? apiKeyLocation,
        string? openIdConnectUrl,
        string? flowsJson,
        string? refPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Name = name.Trim();
        Type = type;
        Description = description?.Trim();
        Scheme = scheme;
        BearerFormat = bearerFormat;
        ApiKeyName = apiKeyName;
        ApiKeyLocation = apiKeyLocation;
        OpenIdConnectUrl = openIdConnectUrl;
        FlowsJson = flowsJson;
        RefPath = refPath?.Trim();
    }

    public void SetRefPath(string? refPath) => RefPath = refPath?.Trim();

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
