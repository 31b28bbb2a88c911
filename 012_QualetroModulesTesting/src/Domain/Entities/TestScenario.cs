/*
 * Defines a named, tagged test scenario inside a project, optionally placed in a scenario folder.
 * It holds an ordered list of steps appended through the assembly-internal AddStep. Create and
 * Update reject a null, empty or whitespace name but store it untrimmed, and Create does not
 * assign OrganizationId.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.Testing.Domain.Entities;

public class TestScenario : AuditableEntity, ISoftDeletable, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long ProjectId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }
    public string? Tags { get; private set; }
    public long? ScenarioFolderId { get; private set; }

    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private readonly List<ScenarioStep> _steps = new();
    public IReadOnlyCollection<ScenarioStep> Steps => _steps.AsReadOnly();

    private TestScenario() { } // EF Core constructor

    public static TestScenario Create(
        long projectId,
        string name,
        string? description = null,
        string? tags = null,
        long? scenarioFolderId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return new TestScenario
        {
            ProjectId = projectId,
            Name = name,
            Description = description,
            Tags = tags,
            ScenarioFolderId = scenarioFolderId
        };
    }

    public void Update(string name, string? description, string? tags)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        Description = description;
        Tags = tags;
    }

    /// <summary>
    /// Passing null clears the folder assignment.
    /// </summary>
    public void MoveToFolder(long? folderId)
    {
        ScenarioFolderId = folderId;
    }

    /// <summary>
    /// Only the scenario's own fields are flagged; steps in the list are left untouched.
    /// </summary>
    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Steps are appended in call order, and duplicates are not rejected.
    /// </summary>
    internal void AddStep(ScenarioStep step)
    {
        _steps.Add(step);
    }
}
