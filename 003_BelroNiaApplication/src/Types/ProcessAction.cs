namespace BelroNia.Application.Types
{
    public enum ProcessAction
    {
        /// <summary>
        /// Stop is zero, so the default action does nothing.
        /// </summary>
        Stop = 0,
        RunPartOfCollection,
        RunAllCollection
    }
}
