// Stand-in for Azure.ResourceManager.Cdn.Models (see FrontDoor.cs): the model types that
// Qualetro's AzureFrontDoorClient builds or reads.
using Azure.Core;

namespace Azure.ResourceManager.Cdn.Models;

public enum FrontDoorCertificateType
{
    CustomerCertificate,
    ManagedCertificate,
    AzureFirstPartyManagedCertificate
}

public enum FrontDoorMinimumTlsVersion
{
    Tls1_0,
    Tls1_2
}

/// <summary>TLS settings of a custom domain.</summary>
public class FrontDoorCustomDomainHttpsContent
{
    public FrontDoorCustomDomainHttpsContent(FrontDoorCertificateType certificateType)
    {
        CertificateType = certificateType;
    }

    public FrontDoorCertificateType CertificateType { get; set; }
    public FrontDoorMinimumTlsVersion? MinimumTlsVersion { get; set; }
}

/// <summary>The DCV token that the domain owner publishes as a TXT record.</summary>
public class DomainValidationProperties
{
    internal DomainValidationProperties(string? validationToken, string? expiresOn)
    {
        ValidationToken = validationToken;
        ExpiresOn = expiresOn;
    }

    public string? ValidationToken { get; }
    public string? ExpiresOn { get; }
}

/// <summary>A reference from a route to a custom domain.</summary>
public class FrontDoorActivatedResourceInfo
{
    public ResourceIdentifier? Id { get; set; }
    public bool? IsActive { get; set; }
}
