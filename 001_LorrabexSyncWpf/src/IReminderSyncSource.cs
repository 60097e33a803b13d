using System;

namespace Lorrabex.Sync.Wpf
{
    public interface IReminderSyncSource
    {
        // Local reminder file = single source of truth for "this device".
        event Action Changed;
        string GetLocalJson();
        /// <summary>
        /// Called only when the merged document differs from what GetLocalJson returned.
        /// </summary>
        void AdoptMerged(string mergedJson);
    }
}
