using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.DeleteTestSchedule;

// Project resolved from the owning TestSchedule.
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSchedule, "SchedulePublicId", TeamProjectRole.Editor)]
public record DeleteTestScheduleCommand(long OrganizationId, Guid SchedulePublicId, long DeleterUserId) : ICommand;
