using Qualetro.Modules.Testing.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

/// <summary>
/// Per-project testing settings (one row per project), created with defaults on first read;
/// nulls in responses are accepted by default (the column default "NullableAccepts").
/// </summary>
public class TestingSettings : AuditableEntity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public SchemaNullMode SchemaNullMode { get; private set; }

    private TestingSettings() { } // EF Core constructor

    public static TestingSettings CreateDefault(long projectId)
    {
        return new TestingSettings
        {
            ProjectId = projectId,
            SchemaNullMode = SchemaNullMode.AllowNulls
        };
    }

    public void Update(SchemaNullMode schemaNullMode)
    {
        SchemaNullMode = schemaNullMode;
    }
}
