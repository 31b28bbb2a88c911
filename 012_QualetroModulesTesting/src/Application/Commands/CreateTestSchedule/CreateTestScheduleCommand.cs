using System;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateTestSchedule;

/// <summary>
/// Creates a test schedule attached to a test suite. Cron + timezone are required; environment is
/// optional. Returns the schedule DTO.
/// </summary>
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, "TestSuitePublicId", TeamProjectRole.Editor)]
[RequirePermission("tests:write")]
public record CreateTestScheduleCommand(
    long OrganizationId,
    Guid TestSuitePublicId,
    string Name,
    string? Description,
    string CronExpression,
    string Timezone,
    Guid? EnvironmentPublicId,
    bool IsEnabled,
    long CreatorUserId) : ICommand<TestScheduleDto>;
