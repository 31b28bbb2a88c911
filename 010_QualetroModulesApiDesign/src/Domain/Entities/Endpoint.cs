/*
 * Models one API operation, a path plus an HTTP method inside a specification, together with its
 * soft-delete state and its branch lineage. Create and Update both reject a blank path and
 * normalize it before storing it. The other setters each change a single field. Parameters,
 * responses and the request body are attached through internal methods, and each of those children
 * is built by its own Create. CloneForBranch copies the scalar fields into a new branch row that
 * points back at the source through SourceEntityId.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Endpoint entity representing an API endpoint (path + method)
/// </summary>
public class Endpoint : AuditableEntity, ISoftDeletable, IBranchableEntity
{
    public long OrganizationId { get; private set; }
    public long ApiSpecificationId { get; private set; }
    /// <summary>Link to the specification version that owns this endpoint.</summary>
    public long? SpecVersionId { get; private set; }
    public string Path { get; private set; } = string.Empty;
    public HttpMethodType Method { get; private set; }
    public string? Summary { get; private set; }
    public string? Description { get; private set; }
    public string? OperationId { get; private set; }
    /// <summary>Free-text fallback tags.</summary>
    public string? Tags { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsDeprecated { get; private set; }
    public string? InternalNotes { get; private set; }
    public long? FolderId { get; private set; }
    public long? BranchId { get; private set; }
    public long? SourceEntityId { get; private set; }

    // Navigation
    private readonly List<EndpointParameter> _parameters = new();
    public IReadOnlyCollection<EndpointParameter> Parameters => _parameters.AsReadOnly();

    private readonly List<EndpointResponse> _responses = new();
    public IReadOnlyCollection<EndpointResponse> Responses => _responses.AsReadOnly();

    public EndpointRequestBody? RequestBody { get; private set; }

    private readonly List<EndpointSecurityScheme> _securitySchemes = new();
    public IReadOnlyCollection<EndpointSecurityScheme> SecuritySchemes => _securitySchemes.AsReadOnly();

    // Soft delete
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// The constructor is private, so outside code builds instances through Create, and each new
    /// endpoint passes the path check and normalization.
    /// </summary>
    private Endpoint() { }

    public static Endpoint Create(
        long apiSpecificationId,
        string path,
        HttpMethodType method,
        string? summary = null,
        string? description = null,
        string? operationId = null,
        long? specVersionId = null,
        long? branchId = null)
    {
        // Rejects null, empty or whitespace-only paths before any object is built. A non-blank
        // path such as "users" goes on to NormalizePath.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        return new Endpoint
        {
            ApiSpecificationId = apiSpecificationId,
            SpecVersionId = specVersionId,
            Path = NormalizePath(path),
            Method = method,
            Summary = summary,
            Description = description,
            OperationId = operationId,
            BranchId = branchId
        };
    }

    public void SetSpecVersion(long specVersionId) => SpecVersionId = specVersionId;

    public void Update(
        string path,
        HttpMethodType method,
        string? summary,
        string? description,
        string? operationId,
        string? tags,
        bool isDeprecated,
        string? internalNotes = null)
    {
        // Validation runs before any assignment, so a blank path throws and leaves every field as
        // it was. FolderId, SortOrder and SpecVersionId are not touched here because they have
        // their own methods, and BranchId is set only by Create and CloneForBranch.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        Path = NormalizePath(path);
        Method = method;
        Summary = summary;
        Description = description;
        OperationId = operationId;
        Tags = tags;
        IsDeprecated = isDeprecated;
        // internalNotes defaults to null, so a caller that omits it clears any existing notes.
        InternalNotes = internalNotes;
    }

    public void SetDeprecated(bool isDeprecated) => IsDeprecated = isDeprecated;
    public void SetDescription(string? description) => Description = description;
    public void SetInternalNotes(string? notes) => InternalNotes = notes;
    public void UpdateSortOrder(int sortOrder) => SortOrder = sortOrder;

    /// <summary>
    /// These methods only append to or replace the in-memory navigation. They do not set the
    /// child's EndpointId, which the child receives from its own Create.
    /// </summary>
    internal void AddParameter(EndpointParameter parameter) => _parameters.Add(parameter);
    internal void SetRequestBody(EndpointRequestBody requestBody) => RequestBody = requestBody;
    internal void AddResponse(EndpointResponse response) => _responses.Add(response);

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Undoes Delete by clearing the flag, the timestamp and the actor together, so the row keeps
    /// no trace of the earlier deletion.
    /// </summary>
    public void Restore()
    {
        IsDeleted = false;
        DeletedAt = null;
        DeletedBy = null;
    }

    /// <summary>
    /// Passing null takes the endpoint out of any folder.
    /// </summary>
    public void MoveToFolder(long? folderId) => FolderId = folderId;

    /// <summary>
    /// Parameters, responses, the request body and security schemes are not copied here. Each of
    /// them has its own CloneForBranch that takes the cloned endpoint's id, so this copy needs an
    /// Id before its children can be cloned. FolderId is cleared, so the copy starts outside any
    /// folder, and SourceEntityId records the original's Id.
    /// </summary>
    public Endpoint CloneForBranch(long branchId)
    {
        return new Endpoint
        {
            ApiSpecificationId = ApiSpecificationId,
            SpecVersionId = SpecVersionId,
            Path = Path,
            Method = Method,
            Summary = Summary,
            Description = Description,
            OperationId = OperationId,
            Tags = Tags,
            SortOrder = SortOrder,
            IsDeprecated = IsDeprecated,
            InternalNotes = InternalNotes,
            FolderId = null,
            BranchId = branchId,
            SourceEntityId = Id
        };
    }

    private static string NormalizePath(string path)
    {
        // Adds one leading slash only when it is missing. For example, "users/{id}" becomes
        // "/users/{id}", while "/users" is kept as it is.
        return path.StartsWith('/') ? path : "/" + path;
    }
}
