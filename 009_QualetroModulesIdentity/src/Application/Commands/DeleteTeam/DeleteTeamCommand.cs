/*
 * Carries the public ids of an organization and a team plus a user id, under permission
 * org:manage-teams.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.DeleteTeam;

[RequirePermission(new[] { "org:manage-teams" })]
public record DeleteTeamCommand(Guid OrganizationPublicId, Guid TeamPublicId, long UserId) : ICommand;
