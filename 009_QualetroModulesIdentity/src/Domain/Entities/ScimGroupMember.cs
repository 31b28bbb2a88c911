using Microsoft.EntityFrameworkCore;

namespace Qualetro.Modules.Identity.Domain.Entities;

/// <summary>
/// Link between a <see cref="ScimGroup"/> and an <see cref="Entities.OrganizationMember"/>; the
/// pair is the key.
/// </summary>
[PrimaryKey(nameof(ScimGroupId), nameof(OrganizationMemberId))]
public class ScimGroupMember
{
    public long ScimGroupId { get; private set; }
    public long OrganizationMemberId { get; private set; }

    public ScimGroup ScimGroup { get; private set; } = null!;
    public OrganizationMember OrganizationMember { get; private set; } = null!;

    private ScimGroupMember() { }

    public static ScimGroupMember Create(long scimGroupId, long organizationMemberId)
    {
        return new ScimGroupMember { ScimGroupId = scimGroupId, OrganizationMemberId = organizationMemberId };
    }
}
