/*
 * Declares twelve repeat choices, from Never at zero to Custom at eleven, numbered in declaration
 * order.
 */
namespace LorrabexReminder
{
    /// <summary>How often a reminder repeats.</summary>
    public enum RepeatType
    {
        Never,
        Hourly,
        Daily,
        Weekdays,
        Weekends,
        Weekly,
        BiWeekly,
        Monthly,
        Quarterly,
        SemiAnnually,
        Yearly,
        Custom
    }
}
