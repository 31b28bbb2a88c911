/*
 * Builds a SCIM 2.0 Group resource from a group entity and a list of member ids and emails. It
 * produces member references and metadata whose URLs are derived from the given base URL.
 */
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

public static class ScimGroupMapper
{
    public static ScimGroupResource ToResource(
        ScimGroup group,
        IReadOnlyList<(Guid PublicId, string Email)> members,
        string baseUrl)
    {
        // Trimming a trailing slash keeps the path single-slashed: a base of /scim/v2/ and a base
        // of /scim/v2 both give /scim/v2/Groups/{id}.
        var location = $"{baseUrl.TrimEnd('/')}/Groups/{group.PublicId}";

        var memberRefs = members.Select(m => new ScimGroupMemberRef(
            Value: m.PublicId.ToString(),
            Display: m.Email,
            Ref: $"{baseUrl.TrimEnd('/')}/Users/{m.PublicId}",
            Type: "User")).ToArray();

        // A group that was never modified reports its creation time as LastModified.
        return new ScimGroupResource(
            Schemas: ["urn:ietf:params:scim:schemas:core:2.0:Group"],
            Id: group.PublicId.ToString(),
            ExternalId: group.ExternalId,
            DisplayName: group.DisplayName,
            Members: memberRefs,
            Meta: new ScimMeta(
                ResourceType: "Group",
                Created: group.CreatedAt,
                LastModified: group.ModifiedAt ?? group.CreatedAt,
                Location: location));
    }
}
