/*
 * Command record asking that a test schedule be triggered on behalf of a user; unlike the toggle
 * command it is answered with a TestRunDto, not a schedule DTO.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Modules.Testing.Contracts.Integrations;
using Qualetro.Modules.Testing.Application.Exceptions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Testing.Application.Commands.TriggerTestSchedule;

/// <summary>
/// Declares the same write permission and Editor role over the schedule as
/// ToggleTestScheduleCommand.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSchedule, nameof(SchedulePublicId), TeamProjectRole.Editor)]
public record TriggerTestScheduleCommand(
    long OrganizationId,
    Guid SchedulePublicId,
    long TriggerUserId) : ICommand<TestRunDto>;
