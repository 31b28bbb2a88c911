/*
 * Immutable request to revoke one shared report, identified by organization and the report's
 * public id, made by the given user; handling it returns no result.
 */
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.RevokeSharedReport;

/// <summary>
/// nameof ties the project access check to the SharedReportPublicId property, so a rename keeps
/// them in step; the record carries no project id of its own.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestReport, nameof(SharedReportPublicId), TeamProjectRole.Admin)]
public record RevokeSharedReportCommand(
    long OrganizationId,
    Guid SharedReportPublicId,
    long UserId) : ICommand;
