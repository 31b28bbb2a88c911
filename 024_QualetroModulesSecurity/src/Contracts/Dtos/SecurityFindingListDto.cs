/*
 * Page of finding records, with Total and the Skip and Take values that describe the window.
 */
namespace Qualetro.Modules.Security.Contracts.Dtos;

public record SecurityFindingListDto(
	IReadOnlyList<SecurityFindingDto> Items,
	int Total,
	int Skip,
	int Take);
