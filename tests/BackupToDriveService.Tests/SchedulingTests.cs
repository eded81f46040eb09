/*
 * Checks the scheduling extensions: GetNextRun over a set of TriggerDefinitions for each trigger
 * kind, and Describe's Turkish wording. Every case starts from a fixed Friday at 10:00. Next wraps
 * a single trigger in an array, so one trigger goes through the same entry point as many.
 */
using BackupToDriveService.Core.Scheduling;

namespace BackupToDriveService.Tests;

public class SchedulingTests
{
    // Friday 2026-12-11 10:00
    private static readonly DateTime Friday = new(2026, 12, 11, 10, 0, 0);

    private static DateTime? Next(TriggerDefinition t, DateTime from) => new[] { t }.GetNextRun(from);

    [Fact]
    public void DailyAndWeekly_MoveToTheNextOccurrence_AndAnExactMatchCountsAsPast()
    {
        // Triggers without a TimeOfDay default to 02:00, so a daily trigger seen at 10:00 fires at
        // 02:00 the next day, while a 12:00 one is still ahead today.
        Assert.Equal(new DateTime(2026, 12, 12, 2, 0, 0), Next(new TriggerDefinition { Kind = TriggerKind.Daily }, Friday));
        Assert.Equal(new DateTime(2026, 12, 11, 12, 0, 0), Next(new TriggerDefinition { Kind = TriggerKind.Daily, TimeOfDay = TimeSpan.FromHours(12) }, Friday));
        // The default weekday is Monday, three days after Friday; a Friday 10:00 trigger asked at
        // exactly Friday 10:00 counts that moment as past and moves a week on.
        Assert.Equal(new DateTime(2026, 12, 14, 2, 0, 0), Next(new TriggerDefinition { Kind = TriggerKind.Weekly, DayOfWeek = DayOfWeek.Monday }, Friday));
        Assert.Equal(new DateTime(2026, 12, 18, 10, 0, 0), Next(new TriggerDefinition { Kind = TriggerKind.Weekly, DayOfWeek = DayOfWeek.Friday, TimeOfDay = TimeSpan.FromHours(10) }, Friday));
    }

    [Fact]
    public void Interval_IsKeptInsideItsWindow_IncludingOvernightWindows()
    {
        var daytime = new TriggerDefinition { Kind = TriggerKind.Interval, IntervalPeriod = TimeSpan.FromHours(10), WindowStart = TimeSpan.FromHours(8), WindowEnd = TimeSpan.FromHours(18) };
        // 10:00 plus 10 hours is 20:00, outside the 08:00-18:00 window, so the next run is the
        // window's start the following day; from 21:00 the evening before, that same morning's
        // 08:00 comes next.
        Assert.Equal(new DateTime(2026, 12, 12, 8, 0, 0), Next(daytime, Friday));
        Assert.Equal(new DateTime(2026, 12, 11, 8, 0, 0), Next(daytime, Friday.Date.AddHours(-3)));

        var overnight = new TriggerDefinition { Kind = TriggerKind.Interval, IntervalPeriod = TimeSpan.FromHours(1), WindowStart = TimeSpan.FromHours(22), WindowEnd = TimeSpan.FromHours(2) };
        // For a 22:00-02:00 window, 10:00 lies outside it and waits for 22:00; midnight lies
        // inside it, so one period later, at 01:00, is next.
        Assert.Equal(new DateTime(2026, 12, 11, 22, 0, 0), Next(overnight, Friday));
        Assert.Equal(new DateTime(2026, 12, 12, 1, 0, 0), Next(overnight, Friday.Date.AddHours(24)));

        // A zero period yields no next run.
        Assert.Null(Next(new TriggerDefinition { Kind = TriggerKind.Interval, IntervalPeriod = TimeSpan.Zero }, Friday));
    }

    [Fact]
    public void Monthly_ClampsTheDay_AndLastDayFollowsTheMonth()
    {
        // Day 31 is clamped to the 28th in a 28-day February; LastDayOfMonth picks the 31st of the
        // 31-day month it starts in; day 1 seen mid-month goes to the first of the next month,
        // here across the year end.
        Assert.Equal(new DateTime(2027, 2, 28, 2, 0, 0), Next(new TriggerDefinition { Kind = TriggerKind.Monthly, DayOfMonth = 31 }, new DateTime(2027, 2, 1)));
        Assert.Equal(new DateTime(2026, 12, 31, 2, 0, 0), Next(new TriggerDefinition { Kind = TriggerKind.Monthly, LastDayOfMonth = true }, Friday));
        Assert.Equal(new DateTime(2027, 1, 1, 2, 0, 0), Next(new TriggerDefinition { Kind = TriggerKind.Monthly, DayOfMonth = 1 }, Friday));
    }

    [Fact]
    public void OneTime_DropsOutOnceFiredOrPast_AndTheEarliestTriggerWins()
    {
        var oneTime = new TriggerDefinition { Kind = TriggerKind.OneTime, OneTimeAt = Friday.AddHours(1) };
        // A one-time trigger still ahead is returned, while one already past or marked fired gives
        // null.
        Assert.Equal(Friday.AddHours(1), Next(oneTime, Friday));
        Assert.Null(Next(oneTime, Friday.AddHours(2)));
        oneTime.OneTimeFired = true;
        Assert.Null(Next(oneTime, Friday));

        var triggers = new[]
        {
            new TriggerDefinition { Kind = TriggerKind.Daily, TimeOfDay = TimeSpan.FromHours(23) },
            new TriggerDefinition { Kind = TriggerKind.Interval, IntervalPeriod = TimeSpan.FromMinutes(30) }
        };
        // Of several triggers the earliest wins: the 10:30 interval run beats the 23:00 daily run.
        Assert.Equal(Friday.AddMinutes(30), triggers.GetNextRun(Friday));
    }

    [Fact]
    public void Describe_SpeaksTurkish()
    {
        // Default weekly and monthly triggers read as Monday and 02:00; an interval shows its
        // period in hours and its window.
        Assert.Equal("Her Pazartesi saat 02:00", new TriggerDefinition { Kind = TriggerKind.Weekly }.Describe());
        Assert.Equal("Her 2 saatte bir (08:00-18:00 arası)", new TriggerDefinition { Kind = TriggerKind.Interval, IntervalPeriod = TimeSpan.FromHours(2), WindowStart = TimeSpan.FromHours(8), WindowEnd = TimeSpan.FromHours(18) }.Describe());
        Assert.Equal("Ayın son günü saat 02:00", new TriggerDefinition { Kind = TriggerKind.Monthly, LastDayOfMonth = true }.Describe());
    }
}
