using System.Text.Json;
using System.Text.Json.Nodes;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Services;

/// <summary>
/// Maps a connection's raw SAML assertion attributes to a profile using the connection's
/// <c>AttributeMappingJson</c>. The mapping is a flat JSON object
/// <c>{ email, firstName, lastName, avatarUrl, groups }</c>; <c>email</c> is required,
/// the rest are optional. <c>groups</c> is a claim-key whose value is either a JSON
/// array of strings or a single string (commonly a comma-separated list).
/// </summary>
public class SamlAttributeMapper : ISamlAttributeMapper
{
    public ProvisionedUserProfile Map(
        IDictionary<string, string> rawClaims,
        string mappingJson)
    {
        // Throws for a null claim dictionary and for a null, empty or whitespace mapping string.
        ArgumentNullException.ThrowIfNull(rawClaims);
        ArgumentException.ThrowIfNullOrWhiteSpace(mappingJson);

        JsonNode? mapping;
        try
        {
            mapping = JsonNode.Parse(mappingJson);
        }
        catch (JsonException ex)
        {
            // Parse errors become a ValidationException with a stable code so callers can tell a
            // bad mapping from a bad assertion.
            throw new ValidationException(
                $"SSO attribute mapping JSON is not valid: {ex.Message}",
                "SSO_MAPPING_INVALID_JSON");
        }

        // JSON "null" parses successfully to a null node, so it needs its own check.
        if (mapping is null)
        {
            throw new ValidationException(
                "SSO attribute mapping JSON is empty.",
                "SSO_MAPPING_INVALID_JSON");
        }

        // Each mapping value names a claim key; GetValue throws if a field is present but not a
        // JSON string.
        var emailKey = mapping["email"]?.GetValue<string>();
        var firstNameKey = mapping["firstName"]?.GetValue<string>();
        var lastNameKey = mapping["lastName"]?.GetValue<string>();
        var avatarUrlKey = mapping["avatarUrl"]?.GetValue<string>();
        var groupsKey = mapping["groups"]?.GetValue<string>();

        if (string.IsNullOrWhiteSpace(emailKey))
        {
            throw new ValidationException(
                "SSO attribute mapping is missing the required 'email' field.",
                "SSO_MAPPING_EMAIL_MISSING");
        }

        // A blank claim value counts as missing, the same as an absent claim.
        var email = Lookup(rawClaims, emailKey);
        if (string.IsNullOrWhiteSpace(email))
        {
            throw new ValidationException(
                $"SAML assertion is missing the required email claim ('{emailKey}').",
                "SSO_MAPPING_EMAIL_MISSING");
        }

        // Unmapped or absent optional claims yield null; blank values are normalised to null
        // below.
        var firstName = Lookup(rawClaims, firstNameKey);
        var lastName = Lookup(rawClaims, lastNameKey);
        var avatarUrl = Lookup(rawClaims, avatarUrlKey);
        var groups = ExtractGroups(rawClaims, groupsKey);

        // All string fields are trimmed before they reach the profile.
        return new ProvisionedUserProfile(
            Email: email.Trim(),
            FirstName: string.IsNullOrWhiteSpace(firstName) ? null : firstName.Trim(),
            LastName: string.IsNullOrWhiteSpace(lastName) ? null : lastName.Trim(),
            AvatarUrl: string.IsNullOrWhiteSpace(avatarUrl) ? null : avatarUrl.Trim(),
            Groups: groups);
    }

    /// <summary>
    /// Groups-claim semantics are dual:
    /// <list type="bullet">
    ///   <item><description><b>Strict JSON arrays win.</b> When the raw value parses as a
    ///   JSON array, its non-empty string members are used.</description></item>
    ///   <item><description><b>Any other string is comma-split</b> with whitespace
    ///   trimming and empty entries removed.</description></item>
    /// </list>
    /// </summary>
    private static IReadOnlyList<string> ExtractGroups(
        IDictionary<string, string> claims,
        string? groupsClaimKey)
    {
        // No groups mapping means an empty list, never null.
        if (string.IsNullOrWhiteSpace(groupsClaimKey))
        {
            return Array.Empty<string>();
        }

        if (!claims.TryGetValue(groupsClaimKey, out var rawGroups) || string.IsNullOrWhiteSpace(rawGroups))
        {
            return Array.Empty<string>();
        }

        var trimmed = rawGroups.Trim();

        // JSON-array shape: only treat as an array IF the value starts with `[` AND
        // ends with `]`. Anything else falls through to the comma-split path.
        if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
        {
            try
            {
                // Valid JSON that is not an array, such as "[1]" wrapped oddly, does not return
                // here and falls through to comma-splitting.
                if (JsonNode.Parse(trimmed) is JsonArray array)
                {
                    var collected = new List<string>(array.Count);
                    foreach (var element in array)
                    {
                        // Non-string elements such as numbers or objects are skipped.
                        if (element is JsonValue jsonValue
                            && jsonValue.TryGetValue<string>(out var value)
                            && !string.IsNullOrWhiteSpace(value))
                        {
                            collected.Add(value.Trim());
                        }
                    }
                    return collected;
                }
            }
            catch (JsonException)
            {
                // Fall through to comma-split — the value isn't valid JSON.
            }
        }

        // Example: " a, ,b " yields ["a", "b"].
        return trimmed.Split(
            separator: ',',
            options: StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static string? Lookup(IDictionary<string, string> claims, string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // Lookup is case-sensitive unless the caller's dictionary uses a different comparer.
        return claims.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>Stable error code surfaced when the mapping JSON has no email field.</summary>
    public const string MappingEmailMissingCode = "SSO_MAPPING_EMAIL_MISSING";
}
