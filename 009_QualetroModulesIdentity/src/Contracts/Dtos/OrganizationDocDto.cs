/*
 * Immutable record with the same fields as OrganizationDocDetailDto except Content, so it carries
 * a document's metadata without its body.
 */
using System;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

    public record OrganizationDocDto(
        Guid Id,
        string Type,
        string Title,
        string Slug,
        int Order,
        bool IsPublished,
        string Visibility,
        DateTime CreatedAt,
        DateTime? ModifiedAt
    );
