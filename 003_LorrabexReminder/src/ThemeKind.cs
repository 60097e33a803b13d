/*
 * Declares three values: Beige zero, Dark one, Acrylic two.
 */
namespace LorrabexReminder
{
    public enum ThemeKind
    {
        Beige,
        Dark,
        Acrylic
    }
}
