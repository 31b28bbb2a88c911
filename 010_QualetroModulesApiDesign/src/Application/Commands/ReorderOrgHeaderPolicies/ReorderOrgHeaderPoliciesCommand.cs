/*
 * Carries an organization-wide request to reorder header policies, listed by public id, with the
 * modifying user.
 */
using System;
using System.Collections.Generic;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ReorderOrgHeaderPolicies;

/// <summary>
/// Only a permission gate applies here, with no project role check or project scope.
/// </summary>
[RequirePermission("org:manage-governance")]
public record ReorderOrgHeaderPoliciesCommand(
    long OrganizationId,
    IReadOnlyList<Guid> HeaderPolicyPublicIds,
    long ModifierUserId) : ICommand;
