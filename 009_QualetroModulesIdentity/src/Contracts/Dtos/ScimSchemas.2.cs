using System;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

/// <summary>
/// Contextual metadata for SCIM resources.
/// </summary>
public record ScimMeta(string ResourceType, DateTime Created, DateTime LastModified, string Location, string Version = null);

/// <summary>
/// Represents a Group in SCIM 2.0 format.
/// </summary>
public record ScimGroupResource(
    string[] Schemas,
    string Id,
    string ExternalId,
    string DisplayName,
    ScimGroupMemberRef[] Members,
    ScimMeta Meta
);

/// <summary>
/// Represents a member reference within a Group.
/// </summary>
public record ScimGroupMemberRef(string Value, string Display, string Ref, string Type = "User");

/// <summary>
/// Represents the request body for SCIM PATCH operations.
/// </summary>
public record ScimPatchRequest(string[] Schemas, ScimPatchOperation[] Operations);

/// <summary>
/// Represents a single patch operation entry.
/// </summary>
public record ScimPatchOperation(string Op, string Path, object Value);

/// <summary>
/// Represents the payload for creating or fully updating a SCIM User.
/// </summary>
public record ScimUserWriteRequest(
    string[] Schemas,
    string ExternalId,
    string UserName,
    ScimName Name,
    ScimEmail[] Emails,
    bool? Active
);
