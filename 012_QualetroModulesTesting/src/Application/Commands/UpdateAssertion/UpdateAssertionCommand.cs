/*
 * Command record carrying an assertion's type, operator, enabled flag and the nullable Target and
 * ExpectedValue, with the acting user.
 */
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Modules.Testing.Application.Exceptions;
using Qualetro.Shared.CQRS;
using Qualetro.Shared.Authorization;

namespace Qualetro.Modules.Testing.Application.Commands.UpdateAssertion;

/// <summary>
/// The access check is declared via AssertionPublicId rather than TestCasePublicId, though both ids
/// are carried.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.Assertion, nameof(AssertionPublicId), TeamProjectRole.Editor)]
public record UpdateAssertionCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    Guid AssertionPublicId,
    AssertionType Type,
    AssertionOperator Operator,
    string? Target,
    string? ExpectedValue,
    bool IsEnabled,
    long UserId) : ICommand;
