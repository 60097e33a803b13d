/*
 * Declares three units, Day, Week and Month, numbered zero to two.
 */
namespace LorrabexReminder
{
    public enum CustomUnit
    {
        Day,
        Week,
        Month
    }
}
