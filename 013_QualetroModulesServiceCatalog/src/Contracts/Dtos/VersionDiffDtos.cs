using Qualetro.Modules.ServiceCatalog.Domain.Enums;

namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

/// <summary>Describes a change to a single endpoint between two versions.</summary>
public record EndpointChangeDescriptor(
    long EndpointId,
    Guid EndpointPublicId,
    EndpointChangeType ChangeType,
    string PropertyPath,
    string? OldValue,
    string NewValue);

/// <summary>Describes a change to a single schema between two versions.</summary>
public record SchemaChangeDescriptor(
    string SchemaName,
    EndpointChangeType ChangeType,
    string PropertyPath,
    string? OldValue,
    string NewValue);
