using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Makes an organization fixture available in a project, optionally under an alias; a fixture is
/// imported at most once per project.
/// </summary>
public class ProjectFixtureImport : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public long FixtureId { get; private set; }
    public string? Alias { get; private set; }

    private ProjectFixtureImport() { } // EF Core constructor

    public static ProjectFixtureImport Create(long projectId, long fixtureId, string? alias, long? createdBy = null)
    {
        var import = new ProjectFixtureImport
        {
            ProjectId = projectId,
            FixtureId = fixtureId,
            Alias = string.IsNullOrWhiteSpace(alias) ? null : alias.Trim()
        };
        import.SetCreated(createdBy);
        return import;
    }
}
