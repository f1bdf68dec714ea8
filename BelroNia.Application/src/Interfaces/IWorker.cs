/*
 * Contract for a unit of background work that accepts a cancellation token.
 */
namespace BelroNia.Application.Interfaces
{
    public interface IWorker
    {
        public Task DoWork(CancellationToken cancellationToken);
    }
}
