/*
 * Options object holding the API base URL, which is empty by default.
 */
namespace Qualetro.Modules.Documentation.Infrastructure.Portal;

public class ApiBaseUrlOptions
{
    public string ApiBaseUrl { get; init; } = string.Empty;
}
