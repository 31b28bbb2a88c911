using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Projects.Domain.Entities;

/// <summary>
/// A variable of one environment, unique by key within it. When IsSecret is set, Value holds the
/// encrypted text; encryption is the caller's job.
/// </summary>
public class EnvironmentVariable : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long EnvironmentId { get; private set; }
    public string Key { get; private set; } = null!;
    public string Value { get; private set; } = null!;
    public bool IsSecret { get; private set; }
    public string? Description { get; private set; }

    public ProjectEnvironment Environment { get; private set; } = null!;

    private EnvironmentVariable() { }

    public static EnvironmentVariable Create(
        long environmentId,
        string key,
        string value,
        bool isSecret,
        string? description)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Variable key is required.", nameof(key));

        return new EnvironmentVariable
        {
            EnvironmentId = environmentId,
            Key = key,
            Value = value,
            IsSecret = isSecret,
            Description = description
        };
    }

    public void Update(string value, bool isSecret, string? description)
    {
        Value = value;
        IsSecret = isSecret;
        Description = description;
    }
}
