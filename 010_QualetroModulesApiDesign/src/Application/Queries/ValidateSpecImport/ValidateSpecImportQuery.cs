/*
 * Query that carries raw specification text for an import check and is answered with an
 * ImportResultDto.
 */
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Queries.ValidateSpecImport;

[RequirePermission("specs:read")]
public record ValidateSpecImportQuery(
    string               Content,
    SpecificationFormat? Format,
    bool                 ConvertToOpenApi31 = false,
    bool                 ShortenSchemaNames = false
) : IQuery<ImportResultDto>;
