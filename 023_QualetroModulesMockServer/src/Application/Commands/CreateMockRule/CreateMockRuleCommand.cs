/*
 * Command that asks for a new rule on an existing mock server and yields a MockRuleDetailDto once
 * handled. Nearly all rule settings are nullable, so a caller can leave any of them unset. The
 * last three parameters default to null, so positional construction may omit them.
 */
using MediatR;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;
using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;

namespace Qualetro.Modules.MockServer.Application.Commands.CreateMockRule;

/// <summary>
/// Access is checked through the mock server named by the MockServerPublicId property, requiring
/// the Editor project role as well as the mock-server:manage permission.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, "MockServerPublicId", TeamProjectRole.Editor)]
public record CreateMockRuleCommand(
    long OrganizationId,
    Guid MockServerPublicId,
    string Name,
    string? Description,
    string? PathPattern,
    HttpMethodType? Method,
    string? QueryPattern,
    string? HeadersPattern,
    int? Priority,
    int? ResponseStatusCode,
    string? ResponseContentType,
    string? ResponseHeaders,
    string? ResponseBody,
    int? DelayMilliseconds,
    int? DelayRandomMaxMilliseconds,
    bool? IsDynamic,
    string? ConditionalResponsesJson,
    ErrorSimulationType? ErrorSimulation,
    int? ErrorSimulationProbability,
    int? RateLimitMaxRequests,
    RateLimitWindow? RateLimitWindow,
    bool? IsStateful,
    string? InitialStateJson,
    long CreatorUserId,
    ResponseBodyMode? ResponseBodyMode = null,
    string? FixtureName = null,
    string? FixturePipe = null) : ICommand<MockRuleDetailDto>;
