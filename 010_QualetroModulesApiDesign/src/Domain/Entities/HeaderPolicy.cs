/*
 * Defines a named header policy with a priority and an enabled flag, owned at specification,
 * organization or project level. The factory used sets Level and the matching owner id. A policy
 * holds two child lists: status-code scopes and links to header components. Callers replace either
 * list by calling its Clear method and then adding each item. Delete soft-deletes the policy and
 * leaves both lists as they are.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

public class HeaderPolicy : AuditableEntity, ISoftDeletable, INullableTenantEntity
{
    public HeaderPolicyLevel Level { get; private set; }
    public long? OrganizationId { get; private set; }
    public long? ProjectId { get; private set; }
    public long? ApiSpecificationId { get; private set; }

    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    /// <summary>
    /// Not validated, so any int is accepted, including negative values; the default is 0. Update
    /// leaves it unchanged, and only the factories and UpdatePriority set it.
    /// </summary>
    public int Priority { get; private set; }
    public bool IsEnabled { get; private set; }

    /// <summary>
    /// The backing lists are private and exposed only through read-only wrappers, which still show
    /// later additions. Only the Add and Clear methods below change them.
    /// </summary>
    private readonly List<HeaderPolicyScope> _scopes = [];
    public IReadOnlyCollection<HeaderPolicyScope> Scopes => _scopes.AsReadOnly();

    private readonly List<HeaderPolicyHeader> _headers = [];
    public IReadOnlyCollection<HeaderPolicyHeader> Headers => _headers.AsReadOnly();

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private HeaderPolicy() { }

    public static HeaderPolicy Create(
        long apiSpecificationId,
        string name,
        string? description = null,
        int priority = 0,
        bool isEnabled = true)
    {
        // The name must not be blank and is stored trimmed. A non-positive owner id throws, as it
        // does in the two sibling factories.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(apiSpecificationId);

        return new HeaderPolicy
        {
            Level = HeaderPolicyLevel.Specification,
            ApiSpecificationId = apiSpecificationId,
            OrganizationId = null,
            ProjectId = null,
            Name = name.Trim(),
            Description = description?.Trim(),
            Priority = priority,
            IsEnabled = isEnabled
        };
    }

    public static HeaderPolicy CreateForOrganization(
        long organizationId,
        string name,
        string? description = null,
        int priority = 0,
        bool isEnabled = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(organizationId);

        return new HeaderPolicy
        {
            Level = HeaderPolicyLevel.Organization,
            OrganizationId = organizationId,
            ProjectId = null,
            ApiSpecificationId = null,
            Name = name.Trim(),
            Description = description?.Trim(),
            Priority = priority,
            IsEnabled = isEnabled
        };
    }

    public static HeaderPolicy CreateForProject(
        long projectId,
        string name,
        string? description = null,
        int priority = 0,
        bool isEnabled = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(projectId);

        return new HeaderPolicy
        {
            Level = HeaderPolicyLevel.Project,
            ProjectId = projectId,
            OrganizationId = null,
            ApiSpecificationId = null,
            Name = name.Trim(),
            Description = description?.Trim(),
            Priority = priority,
            IsEnabled = isEnabled
        };
    }

    /// <summary>
    /// Changes the name, description and enabled flag only; priority, scopes and headers are kept.
    /// </summary>
    public void Update(string name, string? description, bool isEnabled)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Name = name.Trim();
        Description = description?.Trim();
        IsEnabled = isEnabled;
    }

    public void UpdatePriority(int priority)
    {
        Priority = priority;
    }

    public void SetEnabled(bool isEnabled)
    {
        IsEnabled = isEnabled;
    }

    /// <summary>
    /// Removes every scope; callers then use AddScope to rebuild the set.
    /// </summary>
    public void ClearScopes() => _scopes.Clear();

    /// <summary>
    /// Null is rejected, but duplicates are allowed. The scope's HeaderPolicyId is not compared
    /// with this policy's Id.
    /// </summary>
    public void AddScope(HeaderPolicyScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        _scopes.Add(scope);
    }

    public void ClearHeaders() => _headers.Clear();

    /// <summary>
    /// Like AddScope, this allows the same component to be linked twice and does not check the
    /// link's HeaderPolicyId.
    /// </summary>
    public void AddHeader(HeaderPolicyHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        _headers.Add(header);
    }

    /// <summary>
    /// Sets the soft-delete flag, time and actor; scopes and header links are left untouched.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }
}
