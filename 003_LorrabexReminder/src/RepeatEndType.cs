/*
 * Declares two values, Never as zero and OnDate as one.
 */
namespace LorrabexReminder
{
    public enum RepeatEndType
    {
        Never,
        OnDate
    }
}
