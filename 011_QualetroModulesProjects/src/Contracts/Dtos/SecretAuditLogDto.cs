/*
 * Secret audit entries, and a page of them with the total count.
 */
namespace Qualetro.Modules.Projects.Contracts.Dtos;

/// <summary>
/// UserId, VariableKey and IpAddress can be null.
/// </summary>
public record SecretAuditLogDto(
    Guid Id,
    DateTime Timestamp,
    Guid? UserId,
    string UserName,
    string Action,
    string? VariableKey,
    string Scope,
    string? IpAddress);

public record SecretAuditLogPageDto(
    IReadOnlyList<SecretAuditLogDto> Items,
    int TotalCount,
    int Page,
    int PageSize);
