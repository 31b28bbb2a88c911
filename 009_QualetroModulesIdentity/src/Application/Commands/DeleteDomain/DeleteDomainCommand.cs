/*
 * Carries the public ids of an organization and one of its domains plus a user id, under
 * permission org:manage-security.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Identity.Application.Commands.DeleteDomain;

[RequirePermission(new[] { "org:manage-security" })]
public record DeleteDomainCommand(Guid OrganizationPublicId, Guid DomainPublicId, long UserId) : ICommand;
