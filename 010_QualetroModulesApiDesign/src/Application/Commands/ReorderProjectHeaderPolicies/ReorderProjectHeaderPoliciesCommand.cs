using System;
using System.Collections.Generic;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ReorderProjectHeaderPolicies;

// ApiDesign.header-policy (project-direct reorder) → Edit.
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ReorderProjectHeaderPoliciesCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    IReadOnlyList<Guid> HeaderPolicyPublicIds,
    long ModifierUserId) : ICommand, IProjectScoped;
