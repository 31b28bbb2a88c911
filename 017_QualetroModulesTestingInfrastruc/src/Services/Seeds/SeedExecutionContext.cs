namespace Qualetro.Modules.Testing.Infrastructure.Services.Seeds;

/// <summary>
/// Scope for a seed execution: the organization, user, project and environment it runs against.
/// </summary>
public sealed record SeedExecutionContext(
    long OrganizationId,
    long UserId,
    Guid ProjectPublicId,
    Guid? EnvironmentPublicId);
