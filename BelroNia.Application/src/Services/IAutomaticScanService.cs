/*
 * Contract to sync every datastore and then exit, or to stop all syncs.
 */
namespace BelroNia.Application.Services
{
    public interface IAutomaticScanService:IDisposable
    {
        Task SyncAllDatastoreAndExit();
        Task StopAllSync();
    }
}
