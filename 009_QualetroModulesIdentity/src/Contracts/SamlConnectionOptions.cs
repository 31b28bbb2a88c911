namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// Options for creating an Auth0 SAML enterprise connection.
/// Callers supply EITHER <see cref="MetadataUrl"/> OR <see cref="MetadataXml"/> — not both.
/// </summary>
/// <param name="MetadataUrl">IdP metadata URL. Mutually exclusive with <see cref="MetadataXml"/>.</param>
/// <param name="MetadataXml">Inline SAML metadata XML. Mutually exclusive with <see cref="MetadataUrl"/>.</param>
/// <param name="SigningCertificate">Base64-encoded IdP signing certificate (public portion only).</param>
/// <param name="FieldsMap">Maps Auth0's internal attribute names to the IdP's attribute names. Optional.</param>
/// <param name="Region">Auth0 region tag (e.g. <c>"us"</c>, <c>"eu"</c>, <c>"au"</c>).</param>
/// <param name="DomainAliases">Email domains that resolve to this connection (e.g. <c>["acme.com", "acme.co.uk"]</c>).</param>
public record SamlConnectionOptions(
    string? MetadataUrl,
    string? MetadataXml,
    string? SigningCertificate,
    IReadOnlyDictionary<string, string>? FieldsMap = null,
    string? Region = null,
    IReadOnlyList<string>? DomainAliases = null);
