using System;
using System.Collections.Generic;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ReorderHeaderPolicies;

// ApiDesign.header-policy (spec/version-nested reorder) → Edit.
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ReorderHeaderPoliciesCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    IReadOnlyList<Guid> HeaderPolicyPublicIds,
    long ModifierUserId) : ICommand, IProjectScoped;
