/*
 * Defines one possible response of an endpoint for a given status code, with its content type,
 * schema, example, fixture reference and headers. When no description is supplied, Create and
 * Update fill it from GetDefaultDescription, so the description is non-null after either call.
 * Links to a schema and to a shared response component are set or cleared by id. CloneForBranch
 * copies the definition onto an endpoint clone.
 */
using Qualetro.Shared.Abstractions;

namespace Qualetro.Modules.ApiDesign.Domain.Entities;

/// <summary>
/// Response definition for an endpoint with status code
/// </summary>
public class EndpointResponse : AuditableEntity, ISoftDeletable, IBranchableEntity
{
    public long OrganizationId { get; private set; }
    public long EndpointId { get; private set; }
    public int StatusCode { get; private set; }
    public string? Description { get; private set; }
    public string ContentType { get; private set; } = "application/json";
    public string? SchemaJson { get; private set; }
    public long? SchemaId { get; private set; }
    public Schema? Schema { get; private set; }
    public string? Example { get; private set; }
    public string? ExampleFixtureName { get; private set; }
    public string? ExampleFixturePipe { get; private set; }
    /// <summary>
    /// A free-form string kept alongside the ResponseHeaders collection. Update and CloneForBranch
    /// work only with this string.
    /// </summary>
    public string? Headers { get; private set; }
    public long? ResponseComponentId { get; private set; }
    public ResponseComponent? ResponseComponent { get; private set; }
    public long? BranchId { get; private set; }
    public bool IsDeleted { get; private set; }
    public DateTime? DeletedAt { get; private set; }
    public long? DeletedBy { get; private set; }

    /// <summary>
    /// Starts as an empty list so code can add to it right after construction. No method in this
    /// class writes to it.
    /// </summary>
    public ICollection<ResponseHeader> ResponseHeaders { get; private set; } = new List<ResponseHeader>();

    private EndpointResponse() { }

    public static EndpointResponse Create(
        long endpointId,
        int statusCode,
        string? description = null,
        string contentType = "application/json",
        string? schemaJson = null,
        long? schemaId = null)
    {
        return new EndpointResponse
        {
            EndpointId = endpointId,
            StatusCode = statusCode,
            Description = description ?? GetDefaultDescription(statusCode),
            ContentType = contentType,
            SchemaJson = schemaJson,
            SchemaId = schemaId
        };
    }

    /// <summary>
    /// Replaces every editable field. Omitting schemaId unlinks the schema, while the fixture
    /// reference and the component link are kept.
    /// </summary>
    public void Update(
        int statusCode,
        string? description,
        string contentType,
        string? schemaJson,
        string? example,
        string? headers,
        long? schemaId = null)
    {
        StatusCode = statusCode;
        // The default is derived again when description is null. So changing the status code from
        // 201 to 204 with a null description moves the text from "Created" to "No Content".
        Description = description ?? GetDefaultDescription(statusCode);
        ContentType = contentType;
        SchemaJson = schemaJson;
        Example = example;
        Headers = headers;
        SchemaId = schemaId;
    }

    public void SetExampleFixtureReference(string? fixtureName, string? fixturePipe)
    {
        // Normalize: empty/whitespace clears both columns.
        if (string.IsNullOrWhiteSpace(fixtureName))
        {
            ExampleFixtureName = null;
            ExampleFixturePipe = null;
            return;
        }

        // The name is required when there's any fixture reference; pipe is optional.
        ExampleFixtureName = fixtureName;
        ExampleFixturePipe = string.IsNullOrWhiteSpace(fixturePipe) ? null : fixturePipe;
    }
    public void LinkSchema(long schemaId) => SchemaId = schemaId;
    public void UnlinkSchema() => SchemaId = null;
    public void LinkResponseComponent(long responseComponentId) => ResponseComponentId = responseComponentId;
    public void UnlinkResponseComponent() => ResponseComponentId = null;

    public void Delete(long? deletedBy = null)
    {
        IsDeleted = true;
        DeletedAt = DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Copies ids and strings only. The copy's ResponseHeaders starts as the empty list from its
    /// initializer.
    /// </summary>
    public EndpointResponse CloneForBranch(long clonedEndpointId, long branchId)
    {
        return new EndpointResponse
        {
            EndpointId = clonedEndpointId,
            StatusCode = StatusCode,
            Description = Description,
            ContentType = ContentType,
            SchemaJson = SchemaJson,
            SchemaId = SchemaId,
            Example = Example,
            ExampleFixtureName = ExampleFixtureName,
            ExampleFixturePipe = ExampleFixturePipe,
            Headers = Headers,
            ResponseComponentId = ResponseComponentId,
            BranchId = branchId
        };
    }

    /// <summary>
    /// Maps common status codes to their standard reason phrases, except that 200 gets "Successful
    /// response". Any code not listed falls back to "Response".
    /// </summary>
    private static string GetDefaultDescription(int statusCode) => statusCode switch
    {
        200 => "Successful response",
        201 => "Created",
        202 => "Accepted",
        204 => "No Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        422 => "Unprocessable Entity",
        429 => "Too Many Requests",
        500 => "Internal Server Error",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        _ => "Response"
    };
}
