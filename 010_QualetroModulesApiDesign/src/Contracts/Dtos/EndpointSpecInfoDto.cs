/*
 * Pairs a specification's numeric id, public id and name with one endpoint's HTTP method and path.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointSpecInfoDto(
    long SpecId,
    Guid SpecPublicId,
    string SpecName,
    string HttpMethod,
    string Path);
