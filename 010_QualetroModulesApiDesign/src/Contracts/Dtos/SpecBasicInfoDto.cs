/*
 * Positional record holding a spec's internal id, public Guid and name.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SpecBasicInfoDto(long Id, Guid PublicId, string Name);
