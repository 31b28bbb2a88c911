/*
 * Record pairing a list of endpoint DTOs with a separately supplied total count.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.ApiDesign.Contracts.Dtos;

public record EndpointListDto(List<EndpointDto> Items, int TotalCount);
