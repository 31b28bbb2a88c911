using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Modules.MockServer.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.UpdateMockRule;

/// <summary>
/// Mock rule'u günceller. Match-based authorization (<see cref="RequireProjectAccessViaAttribute"/>) yalnız
/// member'lık — sahiplik kuralı <see cref="UpdateMockRuleCommandValidator"/> + handler tarafında.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockRule, nameof(MockRulePublicId), TeamProjectRole.Editor)]
public record UpdateMockRuleCommand(
    long OrganizationId,
    Guid MockRulePublicId,
    string? Name,
    string? Description,
    string PathPattern,
    HttpMethodType? Method,
    string? QueryPattern,
    string? HeadersPattern,
    int Priority,
    bool IsActive,
    int ResponseStatusCode,
    string? ResponseContentType,
    string? ResponseHeaders,
    string? ResponseBody,
    int? DelayMilliseconds,
    int? DelayRandomMaxMilliseconds,
    bool IsDynamic,
    string? ConditionalResponsesJson,
    ErrorSimulationType ErrorSimulation,
    int? ErrorSimulationProbability,
    int? RateLimitMaxRequests,
    RateLimitWindow? RateLimitWindow,
    bool IsStateful,
    string? InitialStateJson,
    long ModifierUserId,
    /// <summary>"file" / "pipe". Null → DB (silent default Inline) sabit kalır.</summary>
    ResponseBodyMode? ResponseBodyMode = null,
    /// <summary>File-mode dosya adı. Null/empty → mevcut FixtureName sabit kalır (Q-5 state).
    /// Backend SingleLine validator (FixtureName) inbound — control char/newline 422.</summary>
    string? FixtureName = null,
    /// <summary>Pipe-mode kaynak path. Null/empty → mevcut FixturePipe sabit kalır. SingleLine
    /// validator (projenin <c>FixturePipeField.SingleLine</c>).</summary>
    string? FixturePipe = null,
    /// <summary>
    /// Optimistic concurrency — client GET'teki RowVersion. Null → apply unconditional (legacy).
    /// EF UpdateConcurrencyException → ConcurrencyException(MockRule) → 409 REQ.CONCURRENCY.CONFLICT.
    /// </summary>
    byte[]? ExpectedRowVersion = null
) : ICommand<MockRuleDetailDto>;
