/*
 * Records describing a comparison between two spec versions, per-item change flags for endpoints
 * and schemas, and minimal references to removed items.
 */
using System;
using System.Collections.Generic;
using Qualetro.Modules.ApiDesign.Domain.Enums;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record VersionDiffResultDto(
    SpecVersionDto SourceVersion,
    SpecVersionDto TargetVersion,
    DiffSummary Summary,
    List<EndpointDiffEntry> EndpointChanges,
    List<SchemaDiffEntry> SchemaChanges
);

/// <summary>
/// The two property-change lists default to null, so a flag can carry just an id and change type.
/// </summary>
public record EntityChangeFlagDto(
    Guid Id,
    DiffChangeType ChangeType,
    List<SchemaPropertyDiffEntry>? RequestBodyPropertyChanges = null,
    List<ResponsePropertyChangeFlagDto>? ResponseChanges = null
);

/// <summary>
/// Groups response property changes by status code.
/// </summary>
public record ResponsePropertyChangeFlagDto(
    int StatusCode,
    List<SchemaPropertyDiffEntry> PropertyChanges
);

public record SchemaChangeFlagDto(
    Guid Id,
    DiffChangeType ChangeType,
    List<SchemaPropertyDiffEntry> PropertyChanges
);

/// <summary>
/// Holds only identifying fields.
/// </summary>
public record RemovedEndpointRefDto(Guid Id, HttpMethodType Method, string Path);
public record RemovedSchemaRefDto(Guid Id, string Name);
