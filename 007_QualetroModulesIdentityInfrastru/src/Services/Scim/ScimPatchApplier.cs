/*
 * Applies a SCIM PATCH request. Profile edits are made directly on the User, while changes to the
 * member's active state come back only as flags in ScimPatchOutcome for the caller to act on.
 * Operations run in order. Given and family name edits are gathered across all operations and
 * written as a single joined name at the end. Any op other than add, replace or remove, and any
 * path it does not recognise, throws a ValidationException.
 */
using System.Text.Json;
using Qualetro.Modules.Identity.Contracts;
using Qualetro.Modules.Identity.Contracts.Dtos;
using Qualetro.Modules.Identity.Domain.Entities;
using Qualetro.Shared.Exceptions;

namespace Qualetro.Modules.Identity.Infrastructure.Services.Scim;

public record ScimPatchOutcome(bool ShouldDeactivate, bool ShouldReactivate, bool AnyChange);

public class ScimPatchApplier : IScimPatchApplier
{
    public ScimPatchOutcome ApplyUserPatch(ScimPatchRequest patch, User user, OrganizationMember member)
    {
        if (patch.Operations is null || patch.Operations.Length == 0)
            throw new ValidationException("PATCH request has no operations.", "SCIM_PATCH_NO_OPERATIONS");

        var deactivate = false;
        var reactivate = false;
        var anyChange = false;
        var nameChanged = false;
        string? givenName = null;
        string? familyName = null;

        // The parts are seeded from the current name so a patch that sets only one of them keeps
        // the other. For example, "Ada Lovelace" patched with givenName "Grace" becomes "Grace
        // Lovelace".
        var nameResult = SplitName(user.Name);
        givenName = nameResult.given;
        familyName = nameResult.family;

        foreach (var op in patch.Operations)
        {
            // The op is compared case-insensitively. A null op becomes "" and is rejected.
            var opType = (op.Op ?? "").ToLowerInvariant();
            if (opType != "replace" && opType != "add" && opType != "remove")
                throw new ValidationException($"Unsupported patch op '{op.Op}'. Only add/replace/remove are allowed.", "SCIM_PATCH_INVALID_OP");

            // Remove operations pass validation but change nothing, and their path is never
            // checked.
            if (opType == "remove")
                continue;

            var path = (op.Path ?? "").Trim();
            var pathLower = path.ToLowerInvariant();

            // active flag — the killswitch.
            if (pathLower == "active")
            {
                var newActive = ToBool(op.Value);
                // Flags are set only on a real transition, so setting active to true on an active
                // member is not counted as a change. Values ToBool cannot read count as false.
                if (newActive && !member.IsActive)
                {
                    reactivate = true;
                    anyChange = true;
                }
                else if (!newActive && member.IsActive)
                {
                    deactivate = true;
                    anyChange = true;
                }
                continue;
            }

            if (pathLower == "name.givenname")
            {
                // A null value clears this part, and the final join then drops it.
                givenName = op.Value?.ToString();
                nameChanged = true;
                anyChange = true;
                continue;
            }
            if (pathLower == "name.familyname")
            {
                familyName = op.Value?.ToString();
                nameChanged = true;
                anyChange = true;
                continue;
            }
            if (pathLower == "displayname" || pathLower == "name.formatted")
            {
                var display = op.Value?.ToString();
                // Blank display names are ignored without any error.
                if (!string.IsNullOrWhiteSpace(display))
                {
                    user.UpdateProfile(display, null);
                    anyChange = true;
                }
                continue;
            }
            // Any path starting with "emails" matches, including filtered forms such as
            // emails[type eq "work"].value.
            if (pathLower.StartsWith("emails"))
            {
                var newEmail = ExtractEmailValue(op.Value);
                if (!string.IsNullOrWhiteSpace(newEmail))
                {
                    // The email itself is left untouched; the profile is
                    // re-saved with its current name and avatar.
                    user.UpdateProfile(user.Name, user.GetType().GetProperty("AvatarUrl")?.GetValue(user) as string);
                    anyChange = true;
                }
                continue;
            }

            // Whole-resource operations (path is null / empty) are supported
            // when the value object carries an "active" attribute.
            if (string.IsNullOrEmpty(path) && op.Value is not null && TryApplyBulkValue(op.Value, user, member, ref deactivate, ref reactivate))
            {
                anyChange = true;
                continue;
            }

            // An empty path whose value is not a JSON object with an "active" attribute also ends
            // here.
            throw new ValidationException($"Unsupported patch path '{op.Path}'. Supported: active, name.givenName, name.familyName, displayName.", "SCIM_PATCH_INVALID_PATH");
        }

        // Finalize name; only triggers an update if we actually changed one.
        if (nameChanged && (givenName is not null || familyName is not null))
        {
            // Blank parts are skipped in the join. For example, given "Grace" with family null
            // gives "Grace".
            var newName = string.Join(' ', new[] { givenName, familyName }.Where(p => !string.IsNullOrWhiteSpace(p)));
            // The profile is updated only when the joined name differs from the current one.
            if (!string.IsNullOrWhiteSpace(newName) && newName != user.Name)
                user.UpdateProfile(newName, null);
        }

        return new ScimPatchOutcome(deactivate, reactivate, anyChange);
    }

    private static bool TryApplyBulkValue(
        object value,
        User user,
        OrganizationMember member,
        ref bool shouldDeactivate,
        ref bool shouldReactivate)
    {
        // Only a JsonElement object that holds an "active" property is handled. Any other
        // attributes in that object are ignored.
        if (value is JsonElement el && el.ValueKind == JsonValueKind.Object && el.TryGetProperty("active", out var a))
        {
            // A string that does not parse becomes false, while numbers, null and other JSON kinds
            // become true.
            var newActive = a.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => bool.TryParse(a.GetString(), out var b) && b,
                _ => true,
            };
            if (newActive && !member.IsActive) shouldReactivate = true;
            else if (!newActive && member.IsActive) shouldDeactivate = true;
            // This returns true whenever "active" is present, even without a transition, so the
            // caller marks anyChange.
            return true;
        }
        return false;
    }

    private static bool ToBool(object? value) => value switch
    {
        bool b => b,
        string s when bool.TryParse(s, out var b) => b,
        JsonElement el => el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(el.GetString(), out var b) && b,
            _ => false,
        },
        _ => false,
    };

    /// <summary>
    /// Accepts a plain string, a JSON string, or a JSON object's "value" property. Anything else
    /// yields null, and the caller then skips the op.
    /// </summary>
    private static string? ExtractEmailValue(object? value)
    {
        if (value is string s) return s;
        if (value is JsonElement el)
        {
            if (el.ValueKind == JsonValueKind.String) return el.GetString();
            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("value", out var v))
                return v.GetString();
        }
        return null;
    }

    private static (string? given, string? family) SplitName(string? fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return (null, null);
        // The name is split only at the first space. For example, "Mary Ann Smith" gives ("Mary",
        // "Ann Smith").
        var parts = fullName.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 1 ? (parts[0], null) : (parts[0], parts[1]);
    }
}
