/*
 * Stores one publish action: the version, the target, the release notes, the publisher and the
 * time. Values are set only through Create and have private setters, so nothing in the class
 * changes an event after it is built.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Records the immutable details of every publish action on a spec version.
/// </summary>
public class SpecVersionPublishEvent : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long SpecVersionId { get; private set; }
    public PublishTarget PublishTarget { get; private set; }
    public string? ReleaseNotes { get; private set; }
    public DateTime PublishedAt { get; private set; }
    public long PublishedBy { get; private set; }

    private SpecVersionPublishEvent() { }

    public static SpecVersionPublishEvent Create(
        long specVersionId,
        PublishTarget publishTarget,
        string? releaseNotes,
        long publishedBy,
        long organizationId = 0)
    {
        // PublishedAt is read from the clock here, separately from SpecVersion.Publish, so the two
        // timestamps can differ slightly. An omitted organizationId is stored as 0, and release
        // notes are trimmed.
        return new SpecVersionPublishEvent
        {
            OrganizationId = organizationId,
            SpecVersionId = specVersionId,
            PublishTarget = publishTarget,
            ReleaseNotes = releaseNotes?.Trim(),
            PublishedAt = DateTime.UtcNow,
            PublishedBy = publishedBy
        };
    }
}
