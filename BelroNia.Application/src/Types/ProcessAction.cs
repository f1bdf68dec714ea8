namespace BelroNia.Application.Types
{
    public enum ProcessAction
    {
        /// <summary>
        /// Stop is zero, so the default action does nothing.
        /// </summary>
        Stop = 0,
        RunPartOfCollection,
        RunAllCollection,
        // Forced and reload syncs re-process every record, the automatic scan only new or failed
        // ones, and exit stops the sync.
        ForcedSync = RunAllCollection,
        Reload = RunAllCollection,
        AutomaticScan = RunPartOfCollection,
        Exit = Stop
    }
}
