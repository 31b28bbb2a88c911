/*
 * Holds component items with a separate TotalCount that nothing here ties to Items.Count.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record SecuritySchemeComponentListDto(
    List<SecuritySchemeComponentDto> Items,
    int TotalCount);
