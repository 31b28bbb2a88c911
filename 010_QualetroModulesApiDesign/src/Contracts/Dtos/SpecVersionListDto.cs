/*
 * Wraps version summaries with a TotalCount that is stored separately from Items.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SpecVersionListDto(
    IReadOnlyList<SpecVersionDto> Items,
    int TotalCount);
