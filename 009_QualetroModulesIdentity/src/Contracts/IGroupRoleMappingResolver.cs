using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Qualetro.Modules.Identity.Domain.Entities;

namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// Resolves an external group/assignment set against a connection's
/// <see cref="ScimGroupRoleMapping"/> rules and applies the result
/// to an <see cref="Domain.Entities.OrganizationMember"/>.
///
/// Shared by the SSO login path and the SCIM provisioning path.
/// </summary>
public interface IGroupRoleMappingResolver
{
    /// <summary>
    /// Returns the first matching mapping for the given external names,
    /// or null if none match.
    /// </summary>
    Task<ScimGroupRoleMapping?> ResolveAsync(
        long organizationId,
        IReadOnlyCollection<string> externalGroupNames,
        CancellationToken cancellationToken);

    /// <summary>
    /// Applies a mapping to a member. If <paramref name="mapping"/> is null
    /// (no match), <paramref name="fallbackCustomRoleId"/> is used instead.
    /// </summary>
    Task ApplyAsync(
        OrganizationMember member,
        ScimGroupRoleMapping? mapping,
        long? fallbackCustomRoleId,
        ApplySource source,
        long actorUserId,
        CancellationToken cancellationToken);
}

/// <summary>
/// Tells ApplyAsync which shared caller is applying the mapping, SSO login or SCIM provisioning,
/// alongside the acting user id.
/// </summary>
public enum ApplySource
{
    /// <summary>
    /// Sso is the first member, so default(ApplySource) reads as Sso.
    /// </summary>
    Sso,
    Scim,
}
