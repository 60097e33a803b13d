/*
 * Orders four levels with explicit values, from None at zero to High at three.
 */
namespace LorrabexReminder
{
    public enum PriorityLevel
    {
        None   = 0,
        Low    = 1,
        Medium = 2,
        High   = 3
    }
}
