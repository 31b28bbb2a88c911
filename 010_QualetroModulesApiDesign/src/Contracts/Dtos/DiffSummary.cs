/*
 * Carries six integer counts: endpoints and schemas added, removed and modified.
 */
namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record DiffSummary(int EndpointsAdded, int EndpointsRemoved, int EndpointsModified, int SchemasAdded, int SchemasRemoved, int SchemasModified);
