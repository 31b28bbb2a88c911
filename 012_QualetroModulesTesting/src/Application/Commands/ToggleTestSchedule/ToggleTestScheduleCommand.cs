/*
 * Command record naming a test schedule by public id with the enabled state to set, answered with
 * a TestScheduleDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Application.Exceptions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Testing.Application.Commands.ToggleTestSchedule;

/// <summary>
/// nameof(SchedulePublicId) binds the project-access requirement to this record's property, so a
/// rename keeps the attribute in step.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSchedule, nameof(SchedulePublicId), TeamProjectRole.Editor)]
public record ToggleTestScheduleCommand(
    long OrganizationId,
    Guid SchedulePublicId,
    bool IsEnabled,
    long ModifierUserId) : ICommand<TestScheduleDto>;
