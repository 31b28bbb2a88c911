using System;

    namespace Qualetro.Modules.Identity.Contracts.Dtos;

    using Qualetro.Modules.Identity.Domain.Enums;

    /// <summary>
    /// Data transfer object representing organization information for public retrieval
    /// </summary>
    /// <param name="Id">Organization identifier</param>
    /// <param name="Name">Organization name</param>
    /// <param name="Slug">URL-friendly organization identifier</param>
    /// <param name="Description">Organization description</param>
    /// <param name="LogoUrl">Organization logo URL</param>
    /// <param name="UsageType">Organization usage type</param>
    /// <param name="CreatedAt">Organization creation timestamp</param>
    public record OrganizationDto(
        Guid Id,
        string Name,
        string Slug,
        string Description,
        string LogoUrl,
        UsageType UsageType,
        DateTime CreatedAt
    );
