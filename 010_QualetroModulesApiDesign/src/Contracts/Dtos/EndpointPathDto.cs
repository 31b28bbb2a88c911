/*
 * Sealed record linking a numeric endpoint id to its method and full path.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public sealed record EndpointPathDto(
    long EndpointId,
    string Method,
    string FullPath);
