/*
 * Checks the bound region settings against one another and gathers every problem into one list
 * instead of stopping at the first, so a single failed start reports all of them. The
 * current-region checks run first, then the list checks, and any gathered message makes the final
 * result a failure.
 */
using System.Linq;
using Microsoft.Extensions.Options;

namespace Qualetro.Shared.Regions;

/// <summary>
/// Fails Host construction when <see cref="RegionSettings.Current"/> is missing, set to a
/// value outside <see cref="RegionCode"/>, or paired with an <see cref="RegionSettings.AvailableRegions"/>
/// list that doesn't include an entry for the configured region — converting what would
/// otherwise be a runtime <see cref="InvalidOperationException"/> into a clean startup failure.
/// </summary>
public class RegionSettingsValidator : IValidateOptions<RegionSettings>
{
    public ValidateOptionsResult Validate(string? name, RegionSettings options)
    {
        // Shared by every check below; if it is still empty at the end, the options pass.
        List<string> failures = new List<string>();

        if (options.Current == null)
        {
            failures.Add(
                $"{RegionSettings.SectionName}:Current is required. " +
                $"Set it to 'Us' or 'Eu' via environment variable " +
                $"(Qualetro__Region__Current), Azure App Service Configuration, or User Secrets.");
        }
        else if (!Enum.IsDefined(typeof(RegionCode), options.Current.Value))
        {
            failures.Add(
                $"{RegionSettings.SectionName}:Current has invalid value '{options.Current}'. " +
                $"Expected 'Us' or 'Eu'.");
        }

        // A null or empty list adds one message and skips both the per-entry checks and the
        // membership check below.
        if (options.AvailableRegions == null || options.AvailableRegions.Count == 0)
        {
            failures.Add(
                $"{RegionSettings.SectionName}:AvailableRegions must contain at least one entry.");
        }
        else
        {
            // Each message includes the entry's index, so a blank domain on the second entry reads
            // AvailableRegions[1].Domain is required.
            for (int i = 0; i < options.AvailableRegions.Count; i++)
            {
                RegionEntry entry = options.AvailableRegions[i];
                if (String.IsNullOrWhiteSpace(entry.DisplayName))
                {
                    failures.Add($"{RegionSettings.SectionName}:AvailableRegions[{i}].DisplayName is required.");
                }
                if (String.IsNullOrWhiteSpace(entry.Domain))
                {
                    failures.Add($"{RegionSettings.SectionName}:AvailableRegions[{i}].Domain is required.");
                }
            }

            // Skipped when Current is missing, since that was already reported above. An
            // out-of-range value still reaches this check and adds this message as well.
            if (options.Current != null &&
                !options.AvailableRegions.Any(r => r.Region == options.Current.Value))
            {
                failures.Add(
                    $"{RegionSettings.SectionName}:AvailableRegions must contain an entry for " +
                    $"the current region '{options.Current}'.");
            }
        }

        // Fail returns all gathered messages together.
        return failures.Count > 0
            ? ValidateOptionsResult.Fail(failures)
            : ValidateOptionsResult.Success;
    }
}
