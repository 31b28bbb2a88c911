/*
 * Pairs a read-only list of OrganizationDocDto items with a TotalCount that is passed in
 * separately rather than computed from Items.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.Identity.Contracts.Dtos;

    public record OrganizationDocListDto(
        IReadOnlyList<OrganizationDocDto> Items,
        int TotalCount
    );
