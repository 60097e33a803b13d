/*
 * Declares three values, Confirm, Imported and Error, numbered zero to two.
 */
namespace LorrabexReminder
{
    public enum LegacyDialogMode
    {
        Confirm,
        Imported,
        Error
    }
}
