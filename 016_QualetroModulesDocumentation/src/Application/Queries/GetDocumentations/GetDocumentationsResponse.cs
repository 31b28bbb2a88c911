/*
 * Read-side records that describe a documentation: its custom domain and verification flag,
 * branding, versioning scheme, approval and portal switches, and its versions, each with number,
 * status, visibility and timestamps.
 */
using Qualetro.Modules.Documentation.Domain.Enums;

namespace Qualetro.Modules.Documentation.Application.Queries.GetDocumentations;

public record DocumentationDto(Guid Id,string CustomDomain,bool CustomDomainVerified,BrandingDto Branding,VersionNumberingScheme VersioningScheme,bool RequireApproval,bool PortalEnabled,List<DocVersionDto> Versions,string? RowVersion=null);

public record BrandingDto(string? LogoUrl,string? PrimaryColor,string? AccentColor,string? FaviconUrl,string? FooterText);

public record DocVersionDto(Guid Id,int VersionNumber,DocVersionStatus Status,Qualetro.Shared.Enums.DocVisibility Visibility,DateTime? PublishedAt,DateTime CreatedAt,string? RowVersion=null);
