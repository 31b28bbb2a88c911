using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Documentation.Domain.Entities;

/// <summary>Tracks a deployed portal for a specific documentation version, storing the rendered output in blob storage.</summary>
public class PortalDeployment : AuditableEntity, ITenantEntity
{
    /// <inheritdoc />
    public long OrganizationId { get; private set; }

    /// <summary>Identifier of the parent documentation.</summary>
    public long DocumentationId { get; private set; }

    /// <summary>Identifier of the version.</summary>
    public long DocVersionId { get; private set; }

    /// <summary>Cached version number (denormalized from DocVersion for fast lookup).</summary>
    public int VersionNumber { get; private set; }

    /// <summary>Path to the deployment in blob storage.</summary>
    public string BlobStoragePath { get; private set; } = string.Empty;

    /// <summary>Whether this version should be served as default when no version specified.</summary>
    public bool IsDefault { get; private set; }

    /// <summary>Number of pages included in this deployment.</summary>
    public int PageCount { get; private set; }

    /// <summary>Total size of deployment in bytes.</summary>
    public long FileSizeBytes { get; private set; }

    /// <summary>Navigation to parent.</summary>
    public Documentation Documentation { get; private set; } = null!;

    /// <summary>Navigation to version.</summary>
    public DocVersion DocVersion { get; private set; } = null!;

    /// <summary>
    /// Nothing here keeps only one deployment per documentation flagged as default; callers must
    /// clear the others when setting one.
    /// </summary>
    private PortalDeployment() { } // EF Core

    /// <summary>Creates a new portal deployment.</summary>
    public static PortalDeployment Create(
        long documentationId,
        long docVersionId,
        int versionNumber,
        string blobStoragePath,
        bool isDefault,
        int pageCount = 0,
        long fileSizeBytes = 0)
    {
        // Organisation is not set by this factory and stays at zero until AssignOrganization is
        // called. Page count and size default to 0 when no build output exists yet.
        return new PortalDeployment
        {
            DocumentationId = documentationId,
            DocVersionId = docVersionId,
            VersionNumber = versionNumber,
            BlobStoragePath = blobStoragePath,
            IsDefault = isDefault,
            PageCount = pageCount,
            FileSizeBytes = fileSizeBytes
        };
    }

    /// <summary>Assigns the organization ID to this deployment.</summary>
    public void AssignOrganization(long organizationId)
    {
        // This is the only way to set the organisation, and it may be called again, which
        // overwrites the value.
        OrganizationId = organizationId;
    }

    /// <summary>Marks this deployment as the default.</summary>
    public void SetAsDefault()
    {
        IsDefault = true;
    }

    /// <summary>Clears the default flag.</summary>
    public void ClearDefault()
    {
        IsDefault = false;
    }

    /// <summary>Updates the deployment metadata after a build completes.</summary>
    public void UpdateAfterBuild(string blobStoragePath, int pageCount, long fileSizeBytes)
    {
        // Overwrites all three output fields together with no state check. The version and default
        // flag are left untouched.
        BlobStoragePath = blobStoragePath;
        PageCount = pageCount;
        FileSizeBytes = fileSizeBytes;
    }
}
