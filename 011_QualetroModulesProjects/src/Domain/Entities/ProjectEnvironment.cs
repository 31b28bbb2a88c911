using Qualetro.Modules.Projects.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Projects.Domain.Entities;

/// <summary>
/// An environment of a project (stored in the Environments table). FreezesVersion, IsDocsSource
/// and IsMockSource are its roles; at most one environment per project is the docs source and one
/// the mock source. A read-only environment must not be the target of write requests.
/// </summary>
public class ProjectEnvironment : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = null!;
    public EnvironmentType Type { get; private set; }
    public string? BaseUrl { get; private set; }
    public bool FreezesVersion { get; private set; }
    public bool IsDocsSource { get; private set; }
    public bool IsMockSource { get; private set; }
    public bool IsReadOnly { get; private set; }

    public Project Project { get; private set; } = null!;

    private readonly List<EnvironmentVariable> _variables = [];
    public ICollection<EnvironmentVariable> Variables => _variables;

    private ProjectEnvironment() { }

    /// <summary>
    /// OrganizationId is stamped from the tenant context when the row is saved.
    /// </summary>
    public static ProjectEnvironment Create(
        long projectId,
        string name,
        EnvironmentType type,
        string? baseUrl,
        bool freezesVersion,
        bool isDocsSource,
        bool isMockSource)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Environment name is required.", nameof(name));

        return new ProjectEnvironment
        {
            ProjectId = projectId,
            Name = name.Trim(),
            Type = type,
            BaseUrl = baseUrl,
            FreezesVersion = freezesVersion,
            IsDocsSource = isDocsSource,
            IsMockSource = isMockSource
        };
    }

    /// <summary>
    /// The standard set for a new project: Development, Staging and Production, without base URLs
    /// or roles.
    /// </summary>
    public static IEnumerable<ProjectEnvironment> CreateDefaults(long projectId)
    {
        yield return Create(projectId, "Development", EnvironmentType.Development, null, false, false, false);
        yield return Create(projectId, "Staging", EnvironmentType.Staging, null, false, false, false);
        yield return Create(projectId, "Production", EnvironmentType.Production, null, false, false, false);
    }

    /// <summary>
    /// A null name keeps the current one; the base URL is replaced as given.
    /// </summary>
    public void Update(string? name, EnvironmentType type, string? baseUrl)
    {
        if (name is not null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Environment name is required.", nameof(name));
            Name = name.Trim();
        }

        Type = type;
        BaseUrl = baseUrl;
    }

    public void SetRoles(bool freezesVersion, bool isDocsSource, bool isMockSource)
    {
        FreezesVersion = freezesVersion;
        IsDocsSource = isDocsSource;
        IsMockSource = isMockSource;
    }

    public void SetReadOnly(bool isReadOnly) => IsReadOnly = isReadOnly;
}
