using Qualetro.Modules.ServiceCatalog.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ServiceCatalog.Infrastructure.Data.Entities;

/// <summary>
/// A dependency of one spec (the source) on another spec of the organization or on an external
/// service. Manual dependencies start Active; discovered ones start Suggested and are confirmed,
/// rejected or archived.
/// </summary>
public class SpecDependency : AuditableEntity
{
    public long OrganizationId { get; set; }
    public long SourceSpecId { get; set; }
    public DependencyTargetType TargetType { get; set; }
    public long? TargetSpecId { get; set; }
    public long? ExternalServiceId { get; set; }
    public ExternalService? ExternalService { get; set; }
    public string? Purpose { get; set; }
    public DependencyCriticality Criticality { get; set; }
    public DependencyType DependencyType { get; set; }
    public DependencySource Source { get; set; }
    public DependencyStatus Status { get; set; }
    public DependencyDiscoveredFrom DiscoveredFrom { get; set; }
    public string? DiscoveryMetadataJson { get; set; }
    public List<SpecDependencyEndpoint> Endpoints { get; set; } = [];
}

/// <summary>One endpoint of the target that the dependency uses.</summary>
public class SpecDependencyEndpoint
{
    public long Id { get; set; }
    public long SpecDependencyId { get; set; }
    public Guid? EndpointPublicId { get; set; }
    public string? Method { get; set; }
    public string? Path { get; set; }
}
