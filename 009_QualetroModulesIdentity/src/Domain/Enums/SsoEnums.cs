namespace Qualetro.Modules.Identity.Domain.Enums;

public enum SsoProtocol
{
    Saml = 0,
    Oidc = 1,
}

/// <summary>
/// Draft is 0, so a default-initialized status is Draft.
/// </summary>
public enum SsoConnectionStatus
{
    /// <summary>Draft — access disabled, config editable.</summary>
    Draft = 0,

    /// <summary>Active — accepting authentication requests.</summary>
    Active = 1,

    /// <summary>Disabled — soft-disabled, state persists.</summary>
    Disabled = 2,

    /// <summary>Error — last operation failed; needs admin attention.</summary>
    Error = 3,
}

public enum DomainVerificationMethod
{
    /// <summary>Verification via a DNS TXT record.</summary>
    DnsTxt = 0,

    /// <summary>Verification via an HTTP file.</summary>
    HttpFile = 1,
}

/// <summary>
/// Manual is 0, so an unset source reads as Manual.
/// </summary>
public enum ProvisioningSource
{
    /// <summary>Created by an admin.</summary>
    Manual = 0,

    /// <summary>Created by the SSO just-in-time path.</summary>
    JitSso = 1,

    /// <summary>Created by SCIM provisioning.</summary>
    Scim = 2,
}
