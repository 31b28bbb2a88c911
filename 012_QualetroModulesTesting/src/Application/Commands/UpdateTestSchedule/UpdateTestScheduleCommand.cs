/*
 * Defines the request to change a test schedule's name, description, cron expression, timezone and
 * optional environment, which is answered with a TestScheduleDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateTestSchedule;

/// <summary>
/// Access is checked against the project reached through the schedule named by the SchedulePublicId
/// property, and it needs the Editor role plus tests:write.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSchedule, "SchedulePublicId", TeamProjectRole.Editor)]
public record UpdateTestScheduleCommand(
    long OrganizationId,
    Guid SchedulePublicId,
    string Name,
    string Description,
    string CronExpression,
    string Timezone,
    Guid? EnvironmentPublicId,
    long ModifierUserId) : ICommand<TestScheduleDto>;
