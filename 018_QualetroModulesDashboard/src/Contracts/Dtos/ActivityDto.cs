/*
 * Immutable records describing activity entries and a list of them; project, user and metadata
 * fields may be null.
 */
namespace Qualetro.Modules.Dashboard.Contracts.Dtos;

public record ActivityDto(
    Guid Id,
    string Type,
    string Title,
    string Description,
    Guid? ProjectId,
    string? ProjectName,
    Guid? UserId,
    string? UserName,
    string? UserAvatar,
    DateTime CreatedAt,
    Dictionary<string, object>? Metadata
);

public record ActivityListDto(
    IReadOnlyList<ActivityDto> Items,
    int TotalCount
);
