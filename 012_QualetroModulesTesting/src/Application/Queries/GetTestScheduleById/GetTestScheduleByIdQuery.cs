/*
 * Requests one test schedule by public id, answered with a TestScheduleDto; it needs the
 * tests:read permission and the Viewer project role.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Queries.GetTestScheduleById;

[RequirePermission("tests:read")]
[RequireProjectAccessVia(ProjectScopedResource.TestSchedule, "SchedulePublicId", TeamProjectRole.Viewer)]
public record GetTestScheduleByIdQuery(long OrganizationId, Guid SchedulePublicId)
    : IQuery<TestScheduleDto>;
