using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.GetOrgSharedSchemaById;

// Single-record read of one shared schema.
[RequirePermission(Permissions.SpecsRead)]
public record GetOrgSharedSchemaByIdQuery(long OrganizationId, Guid SharedSchemaPublicId) : IQuery<SharedSchemaDetailDto>;
