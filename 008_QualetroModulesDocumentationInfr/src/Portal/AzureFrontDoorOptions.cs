/*
 * Holds the "AzureFrontDoor" configuration section and validates it when the integration is
 * enabled. The validator gathers every missing or blank setting into a single failure.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public class AzureFrontDoorOptions
{
    public const string SectionName = "AzureFrontDoor";

    /// <summary>
    /// Only the validator reads this flag; the Front Door classes' constructors check their own
    /// fields whether or not it is set.
    /// </summary>
    public bool Enabled { get; init; }
    public string? SubscriptionId { get; init; }
    public string? ResourceGroupName { get; init; }
    public string? ProfileName { get; init; }
    public string? EndpointName { get; init; }

    /// <summary>
    /// Front Door generated endpoint hostname (e.g. "rb-contoso-abc.z01.azurefd.net").
    /// </summary>
    public string? EndpointHostName { get; init; }

    /// <summary>
    /// The single Front Door route used by the portal.
    /// All customer custom domains attach to this route.
    /// </summary>
    public string? PortalRouteName { get; init; }

    /// <summary>
    /// Front Door hostname that customers CNAME to.
    /// </summary>
    public string CnameTarget { get; init; } = "portal.example";
}

public class AzureFrontDoorOptionsValidator : IValidateOptions<AzureFrontDoorOptions>
{
    public ValidateOptionsResult Validate(string? name, AzureFrontDoorOptions options)
    {
        // When disabled, no field is checked, so null values pass validation here.
        if (!options.Enabled) return ValidateOptionsResult.Success;

        // The errors are collected rather than returned at the first one, so a single failure
        // lists every missing setting.
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(options.SubscriptionId)) errors.Add("AzureFrontDoor:SubscriptionId is required.");
        if (string.IsNullOrWhiteSpace(options.ResourceGroupName)) errors.Add("AzureFrontDoor:ResourceGroupName is required.");
        if (string.IsNullOrWhiteSpace(options.ProfileName)) errors.Add("AzureFrontDoor:ProfileName is required.");
        if (string.IsNullOrWhiteSpace(options.EndpointName)) errors.Add("AzureFrontDoor:EndpointName is required.");
        if (string.IsNullOrWhiteSpace(options.PortalRouteName)) errors.Add("AzureFrontDoor:PortalRouteName is required.");
        // CnameTarget has a non-empty default, so this fails only when configuration sets it to
        // blank.
        if (string.IsNullOrWhiteSpace(options.CnameTarget)) errors.Add("AzureFrontDoor:CnameTarget is required.");

        return errors.Count > 0 ? ValidateOptionsResult.Fail(errors) : ValidateOptionsResult.Success;
    }
}
