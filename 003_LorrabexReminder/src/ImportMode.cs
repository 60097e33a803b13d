/*
 * Declares three values, MergeById, AsNew and OverwriteAll, numbered zero to two.
 */
namespace LorrabexReminder
{
    public enum ImportMode
    {
        MergeById,

        AsNew,

        OverwriteAll
    }
}
