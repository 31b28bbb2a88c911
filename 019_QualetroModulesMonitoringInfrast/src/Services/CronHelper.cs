using Cronos;

namespace Qualetro.Modules.Monitoring.Infrastructure.Services;

/// <summary>
/// Cron expression helper using the Cronos library.
/// Supports standard 5-field cron expressions (no seconds).
/// </summary>
public static class CronHelper
{
    /// <summary>
    /// Get the next occurrence of a cron expression after a given time.
    /// </summary>
    public static DateTime? GetNextOccurrence(string cronExpression, DateTime after)
    {
        // Cronos Parse throws on a malformed expression, so callers needing a bool result should
        // check with IsValid first.
        var expression = CronExpression.Parse(cronExpression);
        return expression.GetNextOccurrence(after);
    }

    /// <summary>
    /// Expand a cron expression into concrete occurrence windows within a date range.
    /// </summary>
    public static IEnumerable<(DateTime Start, DateTime End)> ExpandOccurrencesInRange(
        string cronExpression, int durationMinutes, DateTime rangeStart, DateTime rangeEnd, int maxOccurrences)
    {
        var expression = CronExpression.Parse(cronExpression);
        var duration = TimeSpan.FromMinutes(durationMinutes);

        // Start looking before rangeStart to catch windows that started before but extend into range
        var searchFrom = rangeStart - duration;
        // Inclusive so an occurrence exactly at searchFrom still counts; e.g. a 60-minute window
        // at 09:00 is found for a rangeStart of 10:00.
        var occurrence = expression.GetNextOccurrence(searchFrom, inclusive: true);
        int count = 0;

        // maxOccurrences caps the loop even when the range is wide or the schedule fires every
        // minute.
        while (occurrence.HasValue && occurrence.Value <= rangeEnd && count < maxOccurrences)
        {
            var windowEnd = occurrence.Value + duration;

            // Only include if window overlaps with the requested range
            if (windowEnd >= rangeStart)
            {
                yield return (occurrence.Value, windowEnd);
            }

            // The non-inclusive overload returns a strictly later time, so the loop always moves
            // forward.
            occurrence = expression.GetNextOccurrence(occurrence.Value);
            count++;
        }
    }

    /// <summary>
    /// Check if a given time falls within any occurrence of a cron window.
    /// </summary>
    public static bool IsWithinOccurrence(string cronExpression, int durationMinutes, DateTime utcNow)
    {
        var expression = CronExpression.Parse(cronExpression);

        // Find the most recent occurrence that could contain utcNow
        // Start from durationMinutes ago, looking for occurrences
        var searchFrom = utcNow.AddMinutes(-durationMinutes).AddDays(-1);
        var occurrence = expression.GetNextOccurrence(searchFrom, inclusive: true);

        while (occurrence.HasValue && occurrence.Value <= utcNow)
        {
            var windowEnd = occurrence.Value.AddMinutes(durationMinutes);
            // Both ends are inclusive, so a check at exactly the window end still counts as
            // inside.
            if (utcNow >= occurrence.Value && utcNow <= windowEnd)
            {
                return true;
            }
            occurrence = expression.GetNextOccurrence(occurrence.Value);
        }

        return false;
    }

    /// <summary>
    /// Validate a cron expression.
    /// </summary>
    public static bool IsValid(string cronExpression)
    {
        try
        {
            CronExpression.Parse(cronExpression);
            return true;
        }
        catch
        {
            // Any exception from parsing, including a null argument, counts as invalid.
            return false;
        }
    }

    /// <summary>
    /// Generate a human-readable description of a cron expression.
    /// </summary>
    public static string Describe(string cronExpression, int durationMinutes)
    {
        // Simple descriptions for common patterns
        return cronExpression switch
        {
            "0 2 * * 2" => $"Every Tuesday, 2:00 UTC ({durationMinutes / 60}h)",
            "0 0 1 * 6" => $"First Saturday monthly, 0:00 UTC ({durationMinutes / 60}h)",
            "0 3 * * *" => $"Every day, 3:00 UTC ({durationMinutes / 60}h)",
            _ => $"Cron: {cronExpression} ({durationMinutes}min)"
        };
    }
}
