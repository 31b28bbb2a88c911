using Qualetro.Modules.ApiDesign.Domain.ValueObjects;

namespace Qualetro.Modules.MockServer.Infrastructure.Services;

/// <summary>
/// Routing metadata for an API specification served by a mock server.
/// </summary>
public sealed record MockSpecRoutingInfo(
    long? StrategySpecId,
    VersioningStrategy Strategy,
    string? BasePath);
