/*
 * Read-side shape of one dependency from a source spec to a target, with its classification enums,
 * discovery details, endpoint list and timestamps.
 */
using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>
/// No validation happens here: TargetType sits beside nullable target-spec and external-service
/// fields, and DiscoveryMetadataJson is kept as an unparsed string.
/// </summary>
public record SpecDependencyDto(
    Guid Id,
    Guid SourceSpecPublicId,
    string SourceSpecName,
    DependencyTargetType TargetType,
    Guid? TargetSpecPublicId,
    string? TargetSpecName,
    Guid? ExternalServicePublicId,
    string? ExternalServiceName,
    string? Purpose,
    DependencyCriticality Criticality,
    DependencyType DependencyType,
    DependencySource Source,
    DependencyStatus Status,
    DependencyDiscoveredFrom DiscoveredFrom,
    string? DiscoveryMetadataJson,
    IReadOnlyList<SpecDependencyEndpointDto> Endpoints,
    DateTime CreatedAt,
    DateTime? ModifiedAt);
