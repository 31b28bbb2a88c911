namespace Qualetro.Modules.Documentation.Infrastructure.Portal.Models;

/// <summary>
/// Index of one API spec snapshot: its endpoints grouped by first tag and, when the spec declares
/// x-qualetro-folders, by folder.
/// </summary>
public class ApiReferenceIndexModel
{
    public string SpecName { get; set; } = string.Empty;
    public string SpecSlug { get; set; } = string.Empty;
    public List<TagGroupModel> Tags { get; set; } = [];
    public int TotalEndpoints { get; set; }

    /// <summary>Null when the spec has no folder declaration (tag-only rendering).</summary>
    public List<FolderGroupModel>? FolderGroups { get; set; }
}

/// <summary>Endpoints that share a first tag.</summary>
public class TagGroupModel
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<EndpointModel> Endpoints { get; set; } = [];
}

/// <summary>One folder of x-qualetro-folders, with its own endpoints and its subfolders.</summary>
public class FolderGroupModel
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Slash-joined path from the root folder, e.g. "Users/Admin".</summary>
    public string Path { get; set; } = string.Empty;

    public string? Description { get; set; }
    public List<EndpointModel> Endpoints { get; set; } = [];
    public List<FolderGroupModel> Children { get; set; } = [];
}

/// <summary>One operation of the spec.</summary>
public class EndpointModel
{
    /// <summary>Upper-cased HTTP method.</summary>
    public string Method { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public string? Summary { get; set; }
    public string? Description { get; set; }
    public string? OperationId { get; set; }
    public bool IsDeprecated { get; set; }
    public string? FolderPath { get; set; }

    /// <summary>Per-endpoint annotation stored on the snapshot (EndpointAnnotations).</summary>
    public string? Annotation { get; set; }

    public List<string> Tags { get; set; } = [];
    public List<ParameterModel> Parameters { get; set; } = [];
    public RequestBodyModel? RequestBody { get; set; }
    public List<ResponseModel> Responses { get; set; } = [];
}

public class ParameterModel
{
    public string Name { get; set; } = string.Empty;

    /// <summary>"path", "query", "header" or "cookie".</summary>
    public string In { get; set; } = string.Empty;

    public string? Description { get; set; }
    public bool Required { get; set; }
    public SchemaModel? Schema { get; set; }
}

public class RequestBodyModel
{
    public string? Description { get; set; }
    public bool Required { get; set; }

    /// <summary>The first media type of the body's content.</summary>
    public string? ContentType { get; set; }

    public SchemaModel? Schema { get; set; }
}

public class ResponseModel
{
    public string StatusCode { get; set; } = string.Empty;
    public string? Description { get; set; }
    public SchemaModel? Schema { get; set; }
}

/// <summary>A JSON schema with $ref resolved (RefName keeps the referenced component's name).</summary>
public class SchemaModel
{
    public string? Type { get; set; }
    public string? Format { get; set; }
    public string? Description { get; set; }

    /// <summary>Unresolvable $ref, kept as written.</summary>
    public string? Ref { get; set; }

    public string? RefName { get; set; }
    public List<string>? Enum { get; set; }
    public List<string>? Required { get; set; }
    public List<SchemaPropertyModel>? Properties { get; set; }
    public SchemaModel? Items { get; set; }
}

public class SchemaPropertyModel
{
    public string Name { get; set; } = string.Empty;
    public SchemaModel? Schema { get; set; }
    public bool IsRequired { get; set; }
}

/// <summary>
/// The API reference of one spec snapshot as the renderer produces it: the index and the
/// endpoint list (<see cref="IApiReferenceRenderer.BuildIndex"/>, <see cref="IApiReferenceRenderer.ExtractEndpoints"/>).
/// </summary>
public record ApiReferenceData(ApiReferenceIndexModel Index, List<EndpointModel> Endpoints);
