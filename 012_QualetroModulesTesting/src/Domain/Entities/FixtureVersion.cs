using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Immutable copy of a fixture's content at one version number.
/// </summary>
public class FixtureVersion : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long FixtureId { get; private set; }
    public int VersionNumber { get; private set; }
    public FixtureFormat Format { get; private set; }
    public string ContentRaw { get; private set; } = null!;
    public string ContentJson { get; private set; } = null!;

    private FixtureVersion() { } // EF Core constructor

    public static FixtureVersion Create(
        long fixtureId,
        int versionNumber,
        FixtureFormat format,
        string contentRaw,
        string contentJson,
        long? createdBy = null)
    {
        // All properties have private setters and there is no update method, so a version row
        // cannot change after creation.
        var version = new FixtureVersion
        {
            FixtureId = fixtureId,
            VersionNumber = versionNumber,
            Format = format,
            ContentRaw = contentRaw,
            ContentJson = contentJson
        };
        // createdBy goes to SetCreated unchanged, null included.
        version.SetCreated(createdBy);
        return version;
    }
}
