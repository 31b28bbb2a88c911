using Qualetro.Shared.Events;

namespace Qualetro.Modules.ApiDesign.Domain.Events;

/// <summary>
/// Immutable context captured when a merge request changes status.
/// </summary>
public record MergeRequestEventContext(
    Guid MergeRequestPublicId,
    string Title,
    string SourceBranchName,
    string NewStatus,
    int EndpointsAdded,
    int EndpointsModified,
    int EndpointsRemoved,
    int SchemasAdded,
    int SchemasModified,
    int SchemasRemoved,
    int ConflictCount,
    bool HasBreakingChanges);

/// <summary>
/// Integration event published when a branch has been merged.
/// </summary>
public record BranchMergedIntegrationEvent(
    Guid SpecVersionPublicId,
    Guid BranchPublicId,
    string BranchName) : IntegrationEvent;

/// <summary>
/// Integration event published when a branch has been rebased.
/// </summary>
public record BranchRebasedIntegrationEvent(
    Guid SpecVersionPublicId,
    Guid BranchPublicId,
    string BranchName) : IntegrationEvent;

/// <summary>
/// Integration event published whenever a domain entity is
/// created, updated, or deleted.
/// </summary>
public record EntityChangedIntegrationEvent(
    Guid SpecVersionPublicId,
    string EntityType,
    Guid EntityPublicId,
    string ChangeType,
    string? InitiatingConnectionId = null) : IntegrationEvent;

/// <summary>
/// Integration event published whenever a header component
/// of an organization changes.
/// </summary>
public record OrgHeaderComponentChangedEvent(
    Guid OrganizationPublicId,
    Guid HeaderComponentPublicId,
    string ChangeType,
    string? InitiatingConnectionId = null) : IntegrationEvent;
