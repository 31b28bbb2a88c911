/*
 * Positional record that ties a base path string to a spec id and a project id.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;
public sealed record SpecBasePathDto(long SpecId, long ProjectId, string BasePath);
