/*
 * Command record adding one named, optionally disabled request header to a test case, answered
 * with a RequestHeaderDto.
 */
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.AddRequestHeader;

/// <summary>
/// Declares tests:write plus Editor access on the test case's project.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, nameof(TestCasePublicId), TeamProjectRole.Editor)]
public record AddRequestHeaderCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    string Name,
    string Value,
    bool IsEnabled,
    long UserId) : ICommand<RequestHeaderDto>;
