/*
 * Declares asynchronous lookups on users, organizations, teams and member counts. Every method
 * takes a CancellationToken that defaults to none, and most are scoped by an internal long
 * organization id.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;

namespace Qualetro.Modules.Identity.Contracts;

public interface IIdentityModule
{
    /// <summary>
    /// Takes any enumerable of internal user ids and returns basic user DTOs as a read-only list.
    /// </summary>
    Task<IReadOnlyList<UserBasicDto>> GetUsersByIdsAsync(IEnumerable<long> userIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the organization's default versioning strategy as raw JSON text; unlike the slug
    /// lookup below, the return type is not nullable.
    /// </summary>
    Task<string> GetDefaultVersioningStrategyJsonAsync(long organizationId, CancellationToken cancellationToken = default);
    Task<string?> GetOrganizationSlugAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Maps a user's public Guid to the internal long id within the given organization; the
    /// nullable return allows no id to come back.
    /// </summary>
    Task<long?> GetUserIdByPublicIdAsync(Guid publicId, long organizationId, CancellationToken cancellationToken = default);
    Task<long?> GetOrganizationIdForMemberAsync(Guid organizationPublicId, long userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OrgTeamSummaryDto>> GetTeamsForOrgAsync(long organizationId, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<long, IReadOnlyList<long>>> GetProjectTeamMembershipsAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Result is the UsageType enum, either Personal or Business.
    /// </summary>
    Task<Domain.Enums.UsageType> GetUsageTypeAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>Count of organization members.</summary>
    Task<int> GetMemberCountAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>Count of activated organization members.</summary>
    Task<int> GetActivatedMemberCountAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>Count of teams in the organization.</summary>
    Task<int> GetTeamCountAsync(long organizationId, CancellationToken cancellationToken = default);
    /// <summary>Gets the owner info for a project's organization.</summary>
    Task<ProjectOwnerInfoDto?> GetProjectOwnerInfoAsync(long projectId, long organizationId, CancellationToken cancellationToken = default);
    /// <summary>Returns true if <paramref name="email"/> is verified.</summary>
    Task<bool> IsEmailVerifiedAsync(string email, CancellationToken cancellationToken = default);
}
