/*
 * Carries SCIM groups as JSON: the response record maps each property to its SCIM attribute name,
 * while the write record holds the client-supplied fields only, since id and meta are
 * server-assigned and members may be omitted (null).
 */
using System.Text.Json.Serialization;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>SCIM 2.0 Group resource (RFC 7644 §3.3).</summary>
public sealed record ScimGroupDto(
    [property: JsonPropertyName("schemas")] string[] Schemas,
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("externalId")] string? ExternalId,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("members")] ScimGroupMemberRef[] Members,
    [property: JsonPropertyName("meta")] ScimMeta Meta)
{
    /// <summary>
    /// Core SCIM Group schema URN, the value a group resource lists in its Schemas array.
    /// </summary>
    public const string GroupSchema = "urn:ietf:params:scim:schemas:core:2.0:Group";
}

/// <summary>POST/PUT body for a SCIM group.</summary>
public sealed record ScimGroupWriteRequest(
    string[] Schemas,
    string? ExternalId,
    string DisplayName,
    ScimGroupMemberRef[]? Members);
