namespace Qualetro.Modules.Identity.Contracts;

/// <summary>
/// May return fewer than maxSuggestions, including none; the default asks for three.
/// </summary>
public interface ISlugSuggestionService
{
    /// <summary>
    /// Returns up to <paramref name="maxSuggestions"/> alternative slugs
    /// for <paramref name="baseSlug"/>.
    /// </summary>
    Task<IReadOnlyList<string>> SuggestAsync(string baseSlug, int maxSuggestions = 3, CancellationToken ct = default);
}
