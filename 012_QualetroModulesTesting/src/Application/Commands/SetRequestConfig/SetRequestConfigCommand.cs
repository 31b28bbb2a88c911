/*
 * Immutable request holding a full HTTP request definition for one test case (method, URL,
 * optional body and content type, timeout, pre-request and post-response scripts, and headers),
 * made by the given user; handling it yields a RequestConfigDetailDto.
 */
using Qualetro.Modules.Testing.Application.Validation;
using Qualetro.Modules.Testing.Contracts.Dtos;
using Qualetro.Modules.Testing.Infrastructure.Services;
using Qualetro.Shared.Abstractions;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Testing.Application.Commands.SetRequestConfig;

/// <summary>
/// The project is found through the test case named by TestCasePublicId. The last three parameters
/// have defaults, so callers may omit them: redirects are followed and SSL is verified unless set
/// to false, and UrlEncoding stays null.
/// </summary>
[RequirePermission("tests:write")]
[RequireProjectAccessVia(ProjectScopedResource.TestCase, nameof(TestCasePublicId), TeamProjectRole.Admin)]
public record SetRequestConfigCommand(
    long OrganizationId,
    Guid TestCasePublicId,
    string Method,
    string Url,
    string? Body,
    string? ContentType,
    int? TimeoutMs,
    string? PreRequestScript,
    string? PostResponseScript,
    IReadOnlyList<RequestHeaderInput> Headers,
    long UserId,
    bool FollowRedirects = true,
    bool VerifySsl = true,
    string? UrlEncoding = null) : ICommand<RequestConfigDetailDto>;
