/*
 * Asks for a custom-domain check on one documentation set in a project and records which user made
 * the change.
 */
using System;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Commands.VerifyCustomDomain;

[RequirePermission("docs:manage-portal")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record VerifyCustomDomainCommand(Guid ProjectPublicId, Guid DocumentationPublicId, long ModifiedByUserId) : ICommand<VerifyCustomDomainResult>, IProjectScoped;
