using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedSchemas;

// Read-only listing of an org's shared component schemas.
[RequirePermission(Permissions.SpecsRead)]
public record GetOrgSharedSchemasQuery(long OrganizationId) : IQuery<SharedSchemaListDto>;
