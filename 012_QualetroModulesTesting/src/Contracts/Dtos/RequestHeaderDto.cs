namespace Qualetro.Modules.Testing.Contracts.Dtos;

/// <summary>
/// Header DTO for <see cref="RequestConfigDto"/>.
/// </summary>
public record RequestHeaderDto(Guid Id, string Name, string Value, bool IsEnabled, int Order);
