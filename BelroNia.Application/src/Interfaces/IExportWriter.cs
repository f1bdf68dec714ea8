/*
 * Writes header columns and row values asynchronously, then saves; callers must dispose it.
 */
namespace BelroNia.Application.Interfaces
{
    public interface IExportWriter : IDisposable
    {
        Task WriteHeaderAsync(IEnumerable<string> headerColumns);

        Task WriteRowAsync(IEnumerable<string> rowValues);

        Task SaveAsync();
    }
}
