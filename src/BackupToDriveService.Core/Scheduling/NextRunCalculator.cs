/*
 * Computes a job's next run time from its triggers. GetNextRun asks GetNextRunForTrigger about
 * each trigger and keeps the earliest time. GetNextRunForTrigger dispatches on Kind to one helper
 * per trigger type, and unknown kinds yield null. A null result from GetNextRun means no trigger
 * produced a time.
 */
namespace BackupToDriveService.Core.Scheduling;

public static class NextRunCalculator
{
    public static DateTime? GetNextRun(this IEnumerable<TriggerDefinition> triggers, DateTime from)
    {
        DateTime? earliest = null;

        foreach (var trigger in triggers)
        {
            var next = GetNextRunForTrigger(trigger, from);
            if (next.HasValue && (!earliest.HasValue || next.Value < earliest.Value))
            {
                earliest = next.Value;
            }
        }

        return earliest;
    }

    public static DateTime? GetNextRunForTrigger(TriggerDefinition trigger, DateTime from)
    {
        switch (trigger.Kind)
        {
            case TriggerKind.Weekly:
                return NextWeekly(trigger, from);
            case TriggerKind.Daily:
                return NextDaily(trigger, from);
            case TriggerKind.Interval:
                return NextInterval(trigger, from);
            case TriggerKind.Monthly:
                return NextMonthly(trigger, from);
            case TriggerKind.OneTime:
                return NextOneTime(trigger, from);
            default:
                return null;
        }
    }

    private static DateTime NextWeekly(TriggerDefinition t, DateTime from)
    {
        // Days ahead to the target weekday, 0 to 6; adding 7 keeps the value non-negative.
        // Example: Friday (5) to Monday (1) gives (1 - 5 + 7) % 7 = 3.
        int delta = ((int)t.DayOfWeek - (int)from.DayOfWeek + 7) % 7;
        var candidate = from.Date.AddDays(delta).Add(t.TimeOfDay);
        // A candidate equal to from counts as past, so when asked at exactly the trigger time the
        // result moves a full week ahead.
        if (candidate <= from)
        {
            candidate = candidate.AddDays(7);
        }

        return candidate;
    }

    private static DateTime NextDaily(TriggerDefinition t, DateTime from)
    {
        var candidate = from.Date.Add(t.TimeOfDay);
        if (candidate <= from)
        {
            candidate = candidate.AddDays(1);
        }

        return candidate;
    }

    private static DateTime? NextInterval(TriggerDefinition t, DateTime from)
    {
        if (t.IntervalPeriod <= TimeSpan.Zero)
        {
            return null;
        }

        // Counts from the given time, not from a fixed anchor: a one-hour period asked at 10:15
        // gives 11:15.
        var candidate = from.Add(t.IntervalPeriod);

        if (t.WindowStart.HasValue && t.WindowEnd.HasValue)
        {
            candidate = ClampToWindow(candidate, t.WindowStart.Value, t.WindowEnd.Value);
        }

        return candidate;
    }

    /// <summary>
    /// Keeps a candidate that lies inside the daily window, with both ends inclusive, and moves one
    /// outside it to the next window start. Example for 08:00-18:00: 06:30 becomes 08:00 the same
    /// day, and 19:00 becomes 08:00 the next day.
    /// </summary>
    private static DateTime ClampToWindow(DateTime candidate, TimeSpan start, TimeSpan end)
    {
        var time = candidate.TimeOfDay;

        if (start <= end)
        {
            // Ayni gun bir pencere
            if (time < start)
            {
                return candidate.Date.Add(start);
            }

            if (time > end)
            {
                return candidate.Date.AddDays(1).Add(start);
            }

            return candidate;
        }

        // Gece yarisini kesen pencere (orn. 22:00 - 02:00). Gecersiz oldugumuz tek aralik (start, end) acik araliktir.
        if (time > end && time < start)
        {
            // Example for 22:00-02:00: 15:00 becomes 22:00 the same day, while 23:30 and 01:00
            // stay as they are.
            return candidate.Date.Add(start);
        }

        return candidate;
    }

    private static DateTime NextMonthly(TriggerDefinition t, DateTime from)
    {
        var candidate = CandidateForMonth(t, from.Year, from.Month);
        if (candidate <= from)
        {
            var next = from.AddMonths(1);
            candidate = CandidateForMonth(t, next.Year, next.Month);
        }

        return candidate;
    }

    private static DateTime CandidateForMonth(TriggerDefinition t, int year, int month)
    {
        int daysInMonth = DateTime.DaysInMonth(year, month);
        // LastDayOfMonth overrides DayOfMonth; otherwise the day is clamped into the month, so 31
        // gives 30 in April and 0 gives 1.
        int day = t.LastDayOfMonth ? daysInMonth : Math.Clamp(t.DayOfMonth, 1, daysInMonth);
        return new DateTime(year, month, day).Add(t.TimeOfDay);
    }

    private static DateTime? NextOneTime(TriggerDefinition t, DateTime from)
    {
        if (t.OneTimeFired || t.OneTimeAt <= from)
        {
            return null;
        }

        return t.OneTimeAt;
    }
}
