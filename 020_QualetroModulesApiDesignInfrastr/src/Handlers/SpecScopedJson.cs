/*
 * Pairs an API specification id with its schema JSON text.
 */
namespace Qualetro.Modules.ApiDesign.Infrastructure.Handlers;

internal sealed record SpecScopedJson(long ApiSpecificationId, string SchemaJson);
