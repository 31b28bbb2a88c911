namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

/// <summary>
/// A style-guide check run against a validation context; rules are identified by Id.
/// </summary>
public interface IStyleGuideRule
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    RuleCategory Category { get; }
    RuleSeverity DefaultSeverity { get; }
    /// <summary>
    /// Target decides which part of the spec this rule is handed.
    /// </summary>
    RuleTarget Target { get; }

    /// <summary>
    /// The OpenAPI versions this rule applies to, by enum-member name
    /// (e.g. nameof(OpenApiVersion.V3_0) / nameof(OpenApiVersion.V3_1)).
    /// </summary>
    IReadOnlyList<string> ApplicableVersions { get; }

    /// <summary>
    /// Yields zero or more violations; an empty sequence means the context passed.
    /// </summary>
    IEnumerable<Violation> Validate(ValidationContext context);
}

/// <summary>
/// Opt-in extension to <see cref="IStyleGuideRule"/>. Rules that enforce a casing /
/// naming convention implement this to advertise the set of conventions they can enforce.
/// </summary>
public interface ISupportsNamingConvention
{
    /// <summary>
    /// DefaultConvention is expected to be one of SupportedConventions.
    /// </summary>
    IReadOnlyList<NamingConvention> SupportedConventions { get; }
    NamingConvention DefaultConvention { get; }
}
