/*
 * Carries one alert policy assignment as an immutable record that compares by value.
 */
namespace Qualetro.Modules.Monitoring.Contracts.Dtos;

/// <summary>
/// Scope is a plain string, and every target id and name field is nullable.
/// </summary>
public record AlertPolicyAssignmentDto(
    Guid Id,
    Guid PolicyId,
    string PolicyName,
    string Scope,
    Guid? MonitorId,
    Guid? EnvironmentId,
    string? EnvironmentName,
    Guid? ApiSpecId,
    string? ApiSpecName,
    DateTime CreatedAt);
