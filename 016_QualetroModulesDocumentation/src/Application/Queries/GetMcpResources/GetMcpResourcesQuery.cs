/*
 * Declares an anonymous query that takes one documentation's public ID and returns a list of
 * resource entries, each with a URI, name, description and MIME type.
 */
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.Documentation.Application.Queries.GetMcpResources;

[AllowAnonymousRequest("Anonymous portal MCP resource listing for published public docs.")]
public record GetMcpResourcesQuery(Guid DocumentationPublicId) : IQuery<McpResourcesResult>;

public record McpResourcesResult(List<McpResourceDto> Resources);

public record McpResourceDto(string Uri, string Name, string Description, string MimeType);
