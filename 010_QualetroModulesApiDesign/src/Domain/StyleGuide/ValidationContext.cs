/*
 * Bundles the specification with its endpoints, schemas, security schemes, tags and versions into
 * one object that rules read from, together with per-rule severity and naming-convention
 * overrides. Optional inputs default to empty collections so rules can iterate or look up without
 * null checks.
 */
using Qualetro.Modules.ApiDesign.Domain.Entities;

namespace Qualetro.Modules.ApiDesign.Domain.StyleGuide;

public class ValidationContext
{
    public ApiSpecification Specification { get; }
    public IReadOnlyList<Endpoint> Endpoints { get; }
    public IReadOnlyList<Schema> Schemas { get; }
    public IReadOnlyList<SecuritySchemeComponent> SecuritySchemeComponents { get; }
    public IReadOnlyList<EndpointTag> EndpointTags { get; }
    public IReadOnlyDictionary<string, RuleSeverity> SeverityOverrides { get; }
    public IReadOnlyList<SpecVersion> SpecVersions { get; }
    public IReadOnlyDictionary<string, NamingConvention> NamingConventionOverrides { get; }

    public ValidationContext(
        ApiSpecification specification,
        IReadOnlyList<Endpoint> endpoints,
        IReadOnlyList<Schema> schemas,
        IReadOnlyList<SecuritySchemeComponent> securitySchemeComponents,
        IReadOnlyList<EndpointTag>? endpointTags = null,
        IReadOnlyDictionary<string, RuleSeverity>? severityOverrides = null,
        IReadOnlyList<SpecVersion>? specVersions = null,
        IReadOnlyDictionary<string, NamingConvention>? namingConventionOverrides = null)
    {
        Specification = specification;
        Endpoints = endpoints;
        Schemas = schemas;
        SecuritySchemeComponents = securitySchemeComponents;
        // Only the optional arguments are replaced when null; endpoints, schemas and security
        // schemes are stored as given.
        EndpointTags = endpointTags ?? [];
        SeverityOverrides = severityOverrides ?? new Dictionary<string, RuleSeverity>();
        SpecVersions = specVersions ?? [];
        NamingConventionOverrides = namingConventionOverrides ?? new Dictionary<string, NamingConvention>();
    }

    /// <summary>
    /// Returns the supplied override for the rule id, else the caller's default; e.g. with
    /// overrides {A: Error}, A with default Info gives Error and B gives Info.
    /// </summary>
    public RuleSeverity GetEffectiveSeverity(string ruleId, RuleSeverity defaultSeverity)
    {
        return SeverityOverrides.TryGetValue(ruleId, out var severity)
            ? severity
            : defaultSeverity;
    }

    /// <summary>
    /// Same lookup for naming conventions, with no check here that the rule supports one.
    /// </summary>
    public NamingConvention GetEffectiveNamingConvention(string ruleId, NamingConvention defaultConvention)
    {
        return NamingConventionOverrides.TryGetValue(ruleId, out var convention)
            ? convention
            : defaultConvention;
    }
}
