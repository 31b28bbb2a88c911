using System.Linq.Expressions;

namespace Qualetro.Modules.Dashboard.Infrastructure.Handlers;

/// <summary>
/// Orders search rows so the best matches come first: the text column equal to the query, then
/// starting with it, then the rest, each group by that column. The column is the entity's Name,
/// else Title, else Path.
/// </summary>
internal static class SearchRelevanceExtensions
{
    private static readonly string[] TextColumns = ["Name", "Title", "Path"];

    public static IOrderedQueryable<T> OrderByMatchRelevance<T>(this IQueryable<T> source, string query)
    {
        var property = TextColumns
            .Select(name => typeof(T).GetProperty(name))
            .FirstOrDefault(p => p != null && p.PropertyType == typeof(string))
            ?? throw new InvalidOperationException($"{typeof(T).Name} has no Name, Title or Path column to rank by.");

        var q = query.Trim().ToLowerInvariant();
        var row = Expression.Parameter(typeof(T), "x");
        var column = Expression.Property(row, property);
        var lowered = Expression.Call(column, typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!);
        var equals = Expression.Equal(lowered, Expression.Constant(q));
        var startsWith = Expression.Call(lowered, typeof(string).GetMethod(nameof(string.StartsWith), [typeof(string)])!,
            Expression.Constant(q));
        var rank = Expression.Condition(equals, Expression.Constant(0),
            Expression.Condition(startsWith, Expression.Constant(1), Expression.Constant(2)));

        var byRank = Expression.Lambda<Func<T, int>>(rank, row);
        var byColumn = Expression.Lambda<Func<T, string>>(column, row);
        return source.OrderBy(byRank).ThenBy(byColumn);
    }
}
