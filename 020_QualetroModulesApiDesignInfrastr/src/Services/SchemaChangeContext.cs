using System;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// Context captured at the time of a schema change, preserving the schema name
/// and path even after Save/Restore operations that replace entities.
/// </summary>
public sealed record SchemaChangeContext(
    long OrganizationId,
    long ProjectId,
    long SpecId,
    string SpecName,
    Guid SpecPublicId,
    long SpecVersionId,
    long SchemaId,
    string SchemaName,
    long ActorUserId,
    string ActorUserName,
    string? SchemaRefPath = null);
