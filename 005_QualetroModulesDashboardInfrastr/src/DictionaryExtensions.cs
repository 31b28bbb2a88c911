/*
 * Looks up a (Guid, string) pair by key, giving Guid.Empty and a null name when absent.
 */
namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

internal static class DictionaryExtensions
{
    public static (System.Guid PublicId, string Name) GetValueOrDefault(this Dictionary<long, (System.Guid, string)> dict, long key)
    {
        return dict.TryGetValue(key, out var value) ? value : default;
    }
}
