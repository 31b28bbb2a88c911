/*
 * Enums that classify a dependency by protocol, origin, target kind, criticality, lifecycle status
 * and discovery artifact.
 */
namespace Qualetro.Modules.ServiceCatalog.Domain.Enums;

public enum DependencyType
{
    Http,
    Async,
    GraphQL,
    Grpc,
    Other,
}

public enum DependencySource
{
    Manual,
    AutoDiscovered,
}

public enum DependencyTargetType
{
    InternalProject,
    External,
    InternalSpec,
}

public enum DependencyCriticality
{
    /// <summary>
    /// Critical is declared first, so it is the zero default.
    /// </summary>
    Critical,
    High,
    Medium,
    Low,
}

public enum DependencyStatus
{
    Active,
    Suggested,
    Rejected,
    Archived,
}

public enum DependencyDiscoveredFrom
{
    /// <summary>
    /// None is the zero default when no discovery artifact applies.
    /// </summary>
    None,
    TestCase,
    MockRule,
    SchemaRef,
    YamlImport,
}
