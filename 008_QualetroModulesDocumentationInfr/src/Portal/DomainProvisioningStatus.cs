namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

/// <summary>
/// State of a custom domain as reported by provisioning status checks.
/// </summary>
public enum DomainProvisioningStatus
{
    /// <summary>Provisioning initiated, waiting for validation</summary>
    Provisioning,

    /// <summary>Fully provisioned and serving traffic</summary>
    Active,

    /// <summary>Provisioning failed (cert error, Azure error, etc.)</summary>
    Failed,

    /// <summary>Domain not found in Azure (manually deleted or expired)</summary>
    NotFound
}
