/*
 * A SCIM user resource record nests optional name and email records, and Schemas lists the schema
 * URIs the resource declares.
 */
namespace Qualetro.Modules.Identity.Contracts.Dtos;

// SCIM 2.0 resource schemas (RFC 7643).

public record ScimUserResource(
    string[] Schemas,
    string? Id,
    string? ExternalId,
    string? UserName,
    ScimName? Name,
    ScimEmail[]? Emails,
    bool Active,
    ScimMeta? Meta);

public record ScimName(string? GivenName, string? FamilyName, string? Formatted);
/// <summary>
/// Primary marks the user's main address among several emails.
/// </summary>
public record ScimEmail(string? Value, bool Primary, string? Type);
