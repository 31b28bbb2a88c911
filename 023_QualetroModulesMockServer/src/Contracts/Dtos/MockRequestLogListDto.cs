/*
 * Wraps summary log entries; TotalCount is stored separately from Items, so it can differ from
 * Items.Count.
 */
using System.Collections.Generic;

namespace Qualetro.Modules.MockServer.Contracts.Dtos;

public record MockRequestLogListDto(IReadOnlyList<MockRequestLogDto> Items, int TotalCount);
