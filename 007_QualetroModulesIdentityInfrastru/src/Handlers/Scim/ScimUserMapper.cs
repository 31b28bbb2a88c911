using System.Linq;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;

namespace Qualetro.Modules.Identity.Infrastructure.Handlers.Scim;

/// <summary>
/// Maps internal <see cref="User"/> + <see cref="OrganizationMember"/>
/// projections into wire-format <see cref="ScimUserResource"/> instances.
/// </summary>
public static class ScimUserMapper
{
    public static ScimUserResource ToResource(
        User user,
        OrganizationMember member,
        string baseUrl)
    {
        var location = $"{baseUrl.TrimEnd('/')}/Users/{member.PublicId}";
        var (given, family) = SplitName(user.Name);
        return new ScimUserResource(
            Schemas: new[] { "urn:ietf:params:scim:schemas:core:2.0:User" },
            Id: member.PublicId.ToString(),
            ExternalId: member.ExternalId,
            UserName: user.Email,
            Name: new ScimName(given, family, user.Name),
            Emails: new[] { new ScimEmail(user.Email, Primary: true, Type: "work") },
            Active: member.IsActive,
            Meta: new ScimMeta(
                ResourceType: "User",
                Created: member.CreatedAt,
                LastModified: member.ModifiedAt ?? member.CreatedAt,
                Location: location,
                Version: null));
    }

    /// <summary>
    /// Splits at the first space only: "Ana de la Cruz" gives given "Ana" and family "de la Cruz".
    /// </summary>
    private static (string? Given, string? Family) SplitName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return (null, null);
        var parts = fullName.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            1 => (parts[0], null),
            _ => (parts[0], parts[1])
        };
    }

    /// <summary>
    /// Joins a SCIM name object into a single display name string.
    /// Prefers Formatted, falls back to concatenating Given + Family.
    /// </summary>
    public static string? JoinName(ScimName? name)
    {
        if (name is null) return null;
        if (!string.IsNullOrWhiteSpace(name.Formatted)) return name.Formatted;
        var combined = string.Join(' ', new[] { name.GivenName, name.FamilyName }
            .Where(p => !string.IsNullOrWhiteSpace(p)));
        // Returns null when every part is blank, and callers then skip the name update.
        return combined.Length > 0 ? combined : null;
    }

    /// <summary>
    /// Picks the user's email address: the primary email entry first,
    /// then the first non-empty email, then userName. Lower-cased so
    /// lookups compare consistently regardless of capitalisation.
    /// </summary>
    public static string ExtractPrimaryEmail(ScimUserWriteRequest request)
    {
        if (request.Emails is { Length: > 0 })
        {
            var primary = request.Emails.FirstOrDefault(e => e.Primary);
            if (primary is not null && !string.IsNullOrWhiteSpace(primary.Value))
                return primary.Value.ToLowerInvariant();

            var first = request.Emails.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e.Value));
            if (first is not null) return first.Value.ToLowerInvariant();
        }

        // Used when there are no emails, or when every email value is blank.
        return request.UserName.ToLowerInvariant();
    }
}
