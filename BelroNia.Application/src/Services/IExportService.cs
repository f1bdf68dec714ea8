/*
 * Contract that runs one export described by an ExportModel and is disposable.
 */
using BelroNia.Application.Models;

namespace BelroNia.Application.Services
{
    public interface IExportService : IDisposable
    {
        Task Export(ExportModel model);
    }
}
