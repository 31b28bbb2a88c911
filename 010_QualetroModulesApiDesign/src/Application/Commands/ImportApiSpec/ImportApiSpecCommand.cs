/*
 * Carries a request to import specification text into a project and get back an ImportResultDto;
 * Format is nullable, and the four optional flags default to false.
 */
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.ImportApiSpec;

/// <summary>
/// Callers need "specs:write" and Editor access to the project identified by ProjectPublicId.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record ImportApiSpecCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    string Content,
    SpecificationFormat? Format,
    bool ValidateOnly,
    long CreatorUserId,
    bool ConvertToOpenApi31 = false,
    bool CreateFoldersFromTags = false,
    bool ShortenSchemaNames = false,
    bool DiscardOriginalSchemaNames = false) : ICommand<ImportResultDto>, IProjectScoped;
