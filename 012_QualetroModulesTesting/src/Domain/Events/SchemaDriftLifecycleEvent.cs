/*
 * Describes a schema-drift lifecycle event whose type string is fixed when it is constructed. The
 * SchemaDriftDetected factory sets that type to "schema_drift.detected" and fills the inherited
 * organization, project, actor and related-entity members along with the drift counts. It stores
 * the spec's public id twice: once as RelatedEntityId, with RelatedEntityType "ApiSpecification",
 * and once as SpecPublicId.
 */
using Qualetro.Shared.Enums;
using Qualetro.Shared.Events;

namespace Qualetro.Modules.Testing.Domain.Events;

/// <summary>
/// Lifecycle event raised when schema drift is detected.
/// </summary>
public record SchemaDriftLifecycleEvent : LifecycleEvent
{
    /// <summary>
    /// Get-only, so only the constructor can set it; object initializers cannot.
    /// </summary>
    public override string LifecycleEventType { get; }

    public SchemaDriftLifecycleEvent(string lifecycleEventType) : base() => LifecycleEventType = lifecycleEventType;

    public Guid SpecPublicId { get; init; }
    public string SpecName { get; init; } = default!;
    public int TestCasesWithDrift { get; init; }
    public int TotalTestCasesChecked { get; init; }

    public static SchemaDriftLifecycleEvent SchemaDriftDetected(
        long organizationId,
        long projectId,
        long actorUserId,
        string actorUserName,
        Guid specPublicId,
        string specName,
        int testCasesWithDrift,
        int totalTestCasesChecked) => new("schema_drift.detected")
        {
            OrganizationId = organizationId,
            ProjectId = projectId,
            ActorUserId = actorUserId,
            ActorUserName = actorUserName,
            RelatedEntityId = specPublicId,
            RelatedEntityType = "ApiSpecification",
            SpecPublicId = specPublicId,
            SpecName = specName,
            TestCasesWithDrift = testCasesWithDrift,
            TotalTestCasesChecked = totalTestCasesChecked,
        };
}
