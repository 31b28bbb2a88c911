/*
 * Holds the request payload definition of one endpoint: content type, required flag, inline schema
 * JSON or a schema id, an example and an optional example-fixture reference. Create sets only the
 * core fields; the example is set through Update and the fixture through
 * SetExampleFixtureReference. Links to a schema and to a shared request body component are
 * switched by id. CloneForBranch copies every one of these fields onto an endpoint clone in the
 * given branch.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Request body definition for POST/PUT/PATCH endpoints
/// </summary>
public class EndpointRequestBody : AuditableEntity, ISoftDeletable, IBranchableEntity
{
    public long OrganizationId { get; private set; }
    public long EndpointId { get; private set; }
    /// <summary>
    /// The default is application/json both here and in Create's parameter, so a body built without
    /// a content type carries that value.
    /// </summary>
    public string ContentType { get; private set; } = "application/json";
    public string? Description { get; private set; }
    public bool Required { get; private set; }
    public string? SchemaJson { get; private set; }
    public long? SchemaId { get; private set; }
    public Schema? Schema { get; private set; }
    public string? Example { get; private set; }
    public string? ExampleFixtureName { get; private set; }
    public string? ExampleFixturePipe { get; private set; }
    public long? RequestBodyComponentId { get; private set; }
    public RequestBodyComponent? RequestBodyComponent { get; private set; }
    public long? BranchId { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    private EndpointRequestBody() { }

    public static EndpointRequestBody Create(
        long endpointId,
        string contentType = "application/json",
        bool required = false,
        string? description = null,
        string? schemaJson = null,
        long? schemaId = null)
    {
        return new EndpointRequestBody
        {
            EndpointId = endpointId,
            ContentType = contentType,
            Required = required,
            Description = description,
            SchemaJson = schemaJson,
            SchemaId = schemaId
        };
    }

    /// <summary>
    /// Replaces every editable field at once. Passing null for example clears it, and omitting
    /// schemaId unlinks the schema. The fixture reference and the component link are kept.
    /// </summary>
    public void Update(
        string contentType,
        bool required,
        string? description,
        string? schemaJson,
        string? example,
        long? schemaId = null)
    {
        ContentType = contentType;
        Required = required;
        Description = description;
        SchemaJson = schemaJson;
        Example = example;
        SchemaId = schemaId;
    }

    public void SetExampleFixtureReference(string? fixtureName, string? fixturePipe)
    {
        // A blank name clears both fields even when a pipe is given, so ("  ", "p") leaves name
        // and pipe null. When a name is present, a blank pipe is stored as null, so ("orders", "
        // ") gives the name "orders" and no pipe. The name is stored without trimming.
        if (string.IsNullOrWhiteSpace(fixtureName))
        {
            ExampleFixtureName = null;
            ExampleFixturePipe = null;
            return;
        }

        ExampleFixtureName = fixtureName;
        ExampleFixturePipe = string.IsNullOrWhiteSpace(fixturePipe) ? null : fixturePipe;
    }
    public void LinkSchema(long schemaId) => SchemaId = schemaId;
    public void UnlinkSchema() => SchemaId = null;
    public void LinkRequestBodyComponent(long requestBodyComponentId) => RequestBodyComponentId = requestBodyComponentId;
    public void UnlinkRequestBodyComponent() => RequestBodyComponentId = null;

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Unlike Create, this also carries Example, both fixture fields and RequestBodyComponentId
    /// across. The Schema and RequestBodyComponent navigations are left unset.
    /// </summary>
    public EndpointRequestBody CloneForBranch(long clonedEndpointId, long branchId)
    {
        return new EndpointRequestBody
        {
            EndpointId = clonedEndpointId,
            Description = Description,
            Required = Required,
            ContentType = ContentType,
            SchemaJson = SchemaJson,
            SchemaId = SchemaId,
            Example = Example,
            ExampleFixtureName = ExampleFixtureName,
            ExampleFixturePipe = ExampleFixturePipe,
            RequestBodyComponentId = RequestBodyComponentId,
            BranchId = branchId
        };
    }
}
