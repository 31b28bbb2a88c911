using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Links a specification (and optionally one of its versions) to a shared schema or a shared
/// response, exactly one of the two. LinkedVersion is the component version the link was made
/// or last accepted at.
/// </summary>
public class SharedComponentUsage : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long? SharedSchemaId { get; private set; }
    public long? SharedResponseId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    public long? SpecVersionId { get; private set; }
    public int LinkedVersion { get; private set; }
    public string? LocalOverrideName { get; private set; }

    private SharedComponentUsage() { }

    public static SharedComponentUsage CreateForSchema(
        long sharedSchemaId,
        long apiSpecificationId,
        int linkedVersion,
        long? specVersionId = null,
        string? localOverrideName = null)
    {
        return new SharedComponentUsage
        {
            SharedSchemaId = sharedSchemaId,
            ApiSpecificationId = apiSpecificationId,
            LinkedVersion = linkedVersion,
            SpecVersionId = specVersionId,
            LocalOverrideName = string.IsNullOrWhiteSpace(localOverrideName) ? null : localOverrideName.Trim()
        };
    }

    public static SharedComponentUsage CreateForResponse(
        long sharedResponseId,
        long apiSpecificationId,
        int linkedVersion,
        long? specVersionId = null,
        string? localOverrideName = null)
    {
        return new SharedComponentUsage
        {
            SharedResponseId = sharedResponseId,
            ApiSpecificationId = apiSpecificationId,
            LinkedVersion = linkedVersion,
            SpecVersionId = specVersionId,
            LocalOverrideName = string.IsNullOrWhiteSpace(localOverrideName) ? null : localOverrideName.Trim()
        };
    }

    /// <summary>Moves the link up to the component's current version.</summary>
    public void AcceptUpdate(int latestVersion) => LinkedVersion = latestVersion;
}
