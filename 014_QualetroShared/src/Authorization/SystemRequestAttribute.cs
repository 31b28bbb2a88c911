namespace Qualetro.Shared.Authorization;

/// <summary>
/// Explicit opt-out from the pipeline authorization default-deny rule for requests dispatched by
/// the system itself (jobs, middleware, internal fan-out) without a user principal. The
/// <see cref="Justification"/> is the reviewable record of why.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class SystemRequestAttribute : Attribute
{
    public SystemRequestAttribute(string justification)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(justification);
        Justification = justification;
    }

    public string Justification { get; }
}
