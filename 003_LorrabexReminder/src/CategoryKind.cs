/*
 * Declares seven values, Unfinished first, numbered from zero by default.
 */
namespace LorrabexReminder
{
    public enum CategoryKind
    {
        Unfinished,
        ThisDay,
        ThisWeek,
        ThisMonth,
        ThisYear,
        Future,
        Completed
    }
}
