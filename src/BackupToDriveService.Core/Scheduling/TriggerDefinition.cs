/*
 * One schedule rule whose Kind decides which fields matter. TimeOfDay serves weekly, daily and
 * monthly rules, with DayOfWeek for weekly and DayOfMonth or LastDayOfMonth for monthly.
 * IntervalPeriod with an optional window serves interval rules, and OneTimeAt with OneTimeFired
 * serves one-time rules. NextRunCalculator reads these fields, and Describe renders them as
 * Turkish text.
 */
namespace BackupToDriveService.Core.Scheduling;

public class TriggerDefinition
{
    /// <summary>
    /// Indexed by (int)DayOfWeek, so the order must start with Sunday to match the enum values 0 to
    /// 6.
    /// </summary>
    private static readonly string[] TurkishDays = ["Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi"];

    public Guid Id { get; set; } = Guid.NewGuid();

    public TriggerKind Kind { get; set; } = TriggerKind.Daily;

    public DayOfWeek DayOfWeek { get; set; } = DayOfWeek.Monday;

    public TimeSpan TimeOfDay { get; set; } = new(2, 0, 0);

    public TimeSpan IntervalPeriod { get; set; } = TimeSpan.FromHours(1);

    /// <summary>Gece yarisini kesebilir (start > end), orn. 22:00 - 02:00. Yalniz Interval tetikleyicisi icin.</summary>
    public TimeSpan? WindowStart { get; set; }

    public TimeSpan? WindowEnd { get; set; }

    public int DayOfMonth { get; set; } = 1;

    public bool LastDayOfMonth { get; set; }

    /// <summary>
    /// Evaluated at construction, so a new trigger defaults to one hour after it was created, in
    /// local time.
    /// </summary>
    public DateTime OneTimeAt { get; set; } = DateTime.Now.AddHours(1);

    /// <summary>OneTime tetikleyicisi calistiktan sonra true olur - bkz. NextRunCalculator.NextOneTime.</summary>
    public bool OneTimeFired { get; set; }

    public string Describe()
    {
        return Kind switch
        {
            TriggerKind.Weekly => $"Her {TurkishDays[(int)DayOfWeek]} saat {TimeOfDay:hh\\:mm}",
            TriggerKind.Daily => $"Her gün saat {TimeOfDay:hh\\:mm}",
            TriggerKind.Interval => WindowStart.HasValue && WindowEnd.HasValue
                ? $"Her {DescribeInterval(IntervalPeriod)} ({WindowStart:hh\\:mm}-{WindowEnd:hh\\:mm} arası)"
                : $"Her {DescribeInterval(IntervalPeriod)}",
            TriggerKind.Monthly => LastDayOfMonth
                ? $"Ayın son günü saat {TimeOfDay:hh\\:mm}"
                : $"Ayın {DayOfMonth}. günü saat {TimeOfDay:hh\\:mm}",
            TriggerKind.OneTime => OneTimeFired
                ? $"Tek seferlik: {OneTimeAt:dd.MM.yyyy HH:mm} (çalıştı)"
                : $"Tek seferlik: {OneTimeAt:dd.MM.yyyy HH:mm}",
            _ => Kind.ToString()
        };
    }

    /// <summary>
    /// Seconds are dropped. Under an hour shows minutes (45); whole hours under a day show hours
    /// (3); anything else shows hours:minutes, so 90 minutes gives 01:30.
    /// </summary>
    private static string DescribeInterval(TimeSpan period)
    {
        if (period.TotalMinutes < 60)
        {
            return $"{(int)period.TotalMinutes} dakikada bir";
        }

        if (period.TotalHours < 24 && period.Minutes == 0)
        {
            return $"{(int)period.TotalHours} saatte bir";
        }

        // Whole hours are counted past a day, so 1 day 2 h displays as 26:00.
        return $"{(int)period.TotalHours:00}:{period:mm} sürede bir";
    }
}
