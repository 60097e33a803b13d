/*
 * Gives each weekday its own bit, with Sunday lowest, so several days combine with bitwise or;
 * None is zero.
 */
using System;

namespace LorrabexReminder
{
    /// <summary>Bit flags for the seven weekdays.</summary>
    [Flags]
    public enum DayOfWeekMask
    {
        None      = 0,
        Sunday    = 1 << 0,
        Monday    = 1 << 1,
        Tuesday   = 1 << 2,
        Wednesday = 1 << 3,
        Thursday  = 1 << 4,
        Friday    = 1 << 5,
        Saturday  = 1 << 6
    }
}
