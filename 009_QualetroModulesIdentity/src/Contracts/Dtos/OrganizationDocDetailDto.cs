/*
 * Immutable record for one organization document, holding its Content body along with order,
 * publication state, visibility and timestamps; ModifiedAt can be null.
 */
using System;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

    public record OrganizationDocDetailDto(
        Guid Id,
        string Type,
        string Title,
        string Slug,
        string Content,
        int Order,
        bool IsPublished,
        string Visibility,
        DateTime CreatedAt,
        DateTime? ModifiedAt
    );
