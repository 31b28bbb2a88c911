namespace Qualetro.Shared.Authorization;

/// <summary>
/// Transient per-request cache of the project a project-scoped request resolves (slice-9 foundation,
/// plan-persistence-hardening). A SERVICE owns this slot, not a MediatR pipeline behavior: behaviors run in
/// registration order per request type, so ordering a dedicated project-load behavior relative to the
/// authorization attribute behavior is not guaranteed generically. Instead, the project-access
/// authorization behaviors load the project once per request and seed this scoped cache; the project
/// handler then consumes the cached internal id instead of repeating the load, so no new round trip
/// is added.
/// </summary>
public sealed class RequestProjectCache
{
    /// <summary>
    /// All three values stay null until Seed is called, so both TryGet overloads return null on an
    /// unseeded cache.
    /// </summary>
    public Guid? ProjectPublicId { get; private set; }
    public long? OrganizationId { get; private set; }
    public long? ProjectId { get; private set; }

    /// <summary>
    /// Holds a single slot only; seeding a second project overwrites the first, so each request may
    /// cache just one project.
    /// </summary>
    public void Seed(Guid projectPublicId, long organizationId, long projectId)
    {
        ProjectPublicId = projectPublicId;
        OrganizationId = organizationId;
        ProjectId = projectId;
    }

    /// <summary>Returns the cached internal project id when it was seeded for this exact public id and
    /// organization; null otherwise (caller falls back to its normal load path).</summary>
    public long? TryGet(Guid projectPublicId, long organizationId)
    {
        // The organization must match as well, so a project seeded under one organization is never
        // handed back to a lookup made under another.
        if (ProjectPublicId != projectPublicId || OrganizationId != organizationId)
            return null;

        return ProjectId;
    }

    /// <summary>Returns the cached internal project id when it was seeded for this exact public id,
    /// regardless of organization; null otherwise. Used by handlers that only route by project.</summary>
    public long? TryGet(Guid projectPublicId)
    {
        // Ignores the organization, so only use it where the caller has already scoped the request
        // to a project.
        if (ProjectPublicId != projectPublicId)
            return null;

        return ProjectId;
    }
}
