namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

/// <summary>
/// One main-version entity that a branch merge created, updated or deleted, written to the audit
/// trail by the merge handler. Method and Path are set for endpoints, Name for schemas.
/// </summary>
public sealed record MergedEntityAudit(
    string EntityType,
    Guid MainPublicId,
    string Action,
    string? Method,
    string? Path,
    string? Name);
