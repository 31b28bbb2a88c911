namespace Qualetro.Shared.Authorization;

/// <summary>
/// Explicit opt-out from the pipeline authorization default-deny rule: the request type runs
/// without ANY caller-authorization check (anonymous reachable, no organization required).
/// The <see cref="Justification"/> is mandatory - it is the reviewable record of WHY this
/// request is exempt (e.g. public probe, anonymous share endpoint, a query whose handler
/// enforces authorization itself, or a boundary->project system command whose access was
/// validated upstream).
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class AllowAnonymousRequestAttribute : Attribute
{
    /// <summary>
    /// A null, empty or whitespace justification throws when the attribute is read by reflection,
    /// not at compile time.
    /// </summary>
    public AllowAnonymousRequestAttribute(string justification)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(justification);
        Justification = justification;
    }

    public string Justification { get; }
}
