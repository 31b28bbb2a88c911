using Qualetro.Modules.MockServer.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.MockServer.Application.Commands.UpdateMockServer;

/// <summary>
/// Permission-gated org-scoped update command. Permission: <c>mock-server:manage</c>.
/// </summary>
[RequirePermission("mock-server:manage")]
[RequireProjectAccessVia(ProjectScopedResource.MockServer, "MockServerPublicId", TeamProjectRole.Editor)]
public record UpdateMockServerCommand(
    long OrganizationId,
    Guid MockServerPublicId,
    string Name,
    bool IsActive,
    string? ProxyTargetUrl,
    bool ProxyModeEnabled,
    bool CorsEnabled,
    string? AllowedOrigins,
    string? FakerLocale,
    string? DefaultTimeFormat,
    string? DefaultTimeZone,
    string? DefaultMockType,
    bool? BuiltInMatchingEnabled,
    bool? RequireToken,
    bool ResetFakerLocale,
    bool ResetDefaultTimeFormat,
    bool ResetDefaultTimeZone,
    bool ResetDefaultMockType,
    bool ResetBuiltInMatchingEnabled,
    long ModifierUserId,
    byte[]? ExpectedRowVersion = null) : ICommand<MockServerDetailDto>;
