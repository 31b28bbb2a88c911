/*
 * Defines private positional records nested in ApiDesignModule that model a generated API
 * description as a tree of values. Schemas hold lists of property records, and endpoints hold
 * lists of parameter and response records.
 */
using System.Collections.Generic;
using Qualetro.Modules.ApiDesign.Contracts;

namespace Qualetro.Modules.ApiDesign.Infrastructure.Services;

public partial class ApiDesignModule : IApiDesignModule, IApiDesignLookup, IApiDesignSpecMetadata, IApiDesignContracts, IApiDesignGovernance, IApiDesignAiContext, IApiDesignAuthoring
{
    private partial record GeneratedSpecPayload;

    /// <summary>
    /// A schema is a name, a description and the ordered list of its property records.
    /// </summary>
    private record GeneratedSchemaPayload(
        string Name,
        string Description,
        List<GeneratedPropertyPayload> Properties);

    private record GeneratedPropertyPayload(
        string Name,
        string Type,
        string Format,
        string Description,
        bool Required,
        List<string> EnumValues,
        string ItemsType);

    /// <summary>
    /// RequestBodySchemaRef holds a schema reference as plain text rather than a
    /// GeneratedSchemaPayload instance, so nothing in the type ties it to a declared schema.
    /// </summary>
    private record GeneratedEndpointPayload(
        string Path,
        string Method,
        string Summary,
        string Description,
        string OperationId,
        List<string> Tags,
        List<GeneratedParameterPayload> Parameters,
        string RequestBodySchemaRef,
        List<GeneratedResponsePayload> Responses,
        List<string> Security);

    /// <summary>
    /// In is a free string, so the type does not limit the parameter location to a fixed set.
    /// </summary>
    private record GeneratedParameterPayload(
        string Name,
        string In,
        string Type,
        bool Required,
        string Description);

    private partial record GeneratedResponsePayload(
        int StatusCode,
        string Description,
        string SchemaRef);
}
