/*
 * Immutable record describing one group of duplicates: a numeric group id, a key string, a count
 * and the Guids of its members.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record DuplicateGroupDto(
    int GroupId,
    string Key,
    int Count,
    IReadOnlyList<Guid> MemberIds);
