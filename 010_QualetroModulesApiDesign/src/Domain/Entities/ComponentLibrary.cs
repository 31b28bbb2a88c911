using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// A library of shared schemas and responses, owned either by a whole organization (ProjectId
/// null) or by one project.
/// </summary>
public class ComponentLibrary : AuditableEntity, ISoftDeletable, INullableTenantEntity
{
    public long? OrganizationId { get; private set; }
    public long? ProjectId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public LibraryScope Scope { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }

    private ComponentLibrary() { }

    /// <summary>A project's library; OrganizationId stays null, as the organization library is found by it.</summary>
    public static ComponentLibrary CreateForProject(long projectId, string name, string? description = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new ComponentLibrary
        {
            ProjectId = projectId,
            Name = name.Trim(),
            Description = description,
            Scope = LibraryScope.Project
        };
    }

    public static ComponentLibrary CreateForOrganization(long organizationId, string name, string? description = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new ComponentLibrary
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Description = description,
            Scope = LibraryScope.Organization
        };
    }
}
