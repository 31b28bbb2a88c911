using MediatR;
using Qualetro.Modules.ApiDesign.Contracts.Dtos;
using Qualetro.Modules.ApiDesign.Domain.Enums;
using Qualetro.Shared.Authorization;
using Qualetro.Shared.CQRS;

namespace Qualetro.Modules.ApiDesign.Application.Commands.UpdateDocSettings;

/// <summary>
/// Upserts the branding + access configuration for a spec's published docs page.
/// </summary>
[RequirePermission("specs:write")]
[RequireProjectAccess(TeamProjectRole.Editor)]
public record UpdateDocSettingsCommand(
    long OrganizationId,
    Guid ProjectPublicId,
    Guid SpecPublicId,
    string? LogoUrl,
    string? PrimaryColor,
    string? AccentColor,
    string? FooterText,
    DocAccessLevel AccessLevel,
    string PublicSlug,
    byte[] ExpectedRowVersion) : ICommand<DocSettingsDto>, IProjectScoped;
