using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// The id lists of main's endpoints, schemas and folders captured when a branch is created (and
/// moved forward by a rebase), each stored as a JSON array such as "[4,9]".
/// </summary>
public class SpecBranchSnapshot : Entity, ITenantEntity
{
    public long OrganizationId { get; private set; }
    public long BranchId { get; private set; }
    public SpecBranch Branch { get; private set; } = null!;
    public string EndpointIdsJson { get; private set; } = "[]";
    public string SchemaIdsJson { get; private set; } = "[]";
    public string FolderIdsJson { get; private set; } = "[]";
    public DateTime CreatedAt { get; private set; }

    private SpecBranchSnapshot() { }

    public static SpecBranchSnapshot Create(long branchId, string endpointIdsJson, string schemaIdsJson, string folderIdsJson)
    {
        return new SpecBranchSnapshot
        {
            BranchId = branchId,
            EndpointIdsJson = endpointIdsJson,
            SchemaIdsJson = schemaIdsJson,
            FolderIdsJson = folderIdsJson,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>Replaces the three id lists, as a rebase does with main's live ids, and moves the base time to now.</summary>
    public void UpdateIdSets(string endpointIdsJson, string schemaIdsJson, string folderIdsJson)
    {
        CreatedAt = DateTime.UtcNow;
        EndpointIdsJson = endpointIdsJson;
        SchemaIdsJson = schemaIdsJson;
        FolderIdsJson = folderIdsJson;
    }
}
