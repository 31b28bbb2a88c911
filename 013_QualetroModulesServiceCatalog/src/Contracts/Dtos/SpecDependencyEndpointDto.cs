/*
 * One endpoint a dependency uses; all three members are nullable, so any may be absent.
 */
namespace Qualetro.Modules.ServiceCatalog.Contracts.Dtos;

public record SpecDependencyEndpointDto(
    Guid? EndpointPublicId,
    string? Method,
    string? Path);
