/*
 * Carries everything needed to create one test case in a single command: request settings,
 * optional scripts, headers and assertions. The command yields a Guid.
 */
using MediatR;
using Qualetro.Modules.Testing.Application.Commands.SetRequestConfig;
using Qualetro.Modules.Testing.Domain.Entities;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.CreateTestCaseWithDetails;

/// <summary>
/// One assertion to attach to the case. Target and ExpectedValue may be null, and IsEnabled is true
/// when the caller leaves it out.
/// </summary>
public record AssertionInput(
    AssertionType Type,
    AssertionOperator Operator,
    string? Target,
    string? ExpectedValue,
    bool IsEnabled = true
);

/// <summary>
/// Callers need the tests:write permission and the Editor role on the project reached through the
/// suite named by TestSuitePublicId. Headers and Assertions may be null, and FollowRedirects and
/// VerifySsl default to true.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestSuite, nameof(TestSuitePublicId), TeamProjectRole.Editor)]
public record CreateTestCaseWithDetailsCommand(
    long OrganizationId,
    Guid TestSuitePublicId,
    string Name,
    string Method,
    string Url,
    string? Body,
    string? ContentType,
    int? TimeoutMs,
    string? PreRequestScript,
    string? PostResponseScript,
    IReadOnlyList<RequestHeaderInput>? Headers,
    IReadOnlyList<AssertionInput>? Assertions,
    long? LinkedEndpointId,
    long UserId,
    bool FollowRedirects = true,
    bool VerifySsl = true,
    string? UrlEncoding = null
) : ICommand<Guid>;
