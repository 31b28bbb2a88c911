/*
 * Immutable records carrying test schedule data: a read shape with suite name and run times, a
 * list wrapper, and create and update inputs.
 */
namespace Qualetro.Modules.Testing.Contracts.Dtos;

public record TestScheduleDto(
    Guid Id,
    Guid TestSuiteId,
    string TestSuiteName,
    string Name,
    string? Description,
    string CronExpression,
    string Timezone,
    Guid? EnvironmentId,
    bool IsEnabled,
    DateTime? LastRunAt,
    DateTime? NextRunAt,
    DateTime CreatedAt,
    DateTime? ModifiedAt
);

/// <summary>
/// TotalCount is a separate value, so it may differ from Items.Count.
/// </summary>
public record TestScheduleListDto(
    IReadOnlyList<TestScheduleDto> Items,
    int TotalCount
);

public record CreateTestScheduleDto(
    string Name,
    string? Description,
    string CronExpression,
    string Timezone,
    Guid? EnvironmentId,
    bool IsEnabled = true
);

/// <summary>
/// Has no IsEnabled, unlike the create record, where it defaults to true.
/// </summary>
public record UpdateTestScheduleDto(
    string Name,
    string? Description,
    string CronExpression,
    string Timezone,
    Guid? EnvironmentId
);
