/*
 * Exports parameter data to an Excel or CSV file chosen by the model's report type. The export
 * either covers every stored parameter, wrapped as ParameterDto, or only the model's record
 * headers, flagged as a custom export. Writer, parameters and flag go to the export data access.
 * Its progress callback prints each value and publishes it on the event bus for listeners.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Handlers;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Logic.ExportLogic;
using BelroNia.Application.Models;
using BelroNia.Domain.Entities;

namespace BelroNia.Application.Services;

public class ExportService : Logic.ExportLogic.ExportLogic, IExportService, IDisposable
{
    private IDbConstants _dbConstants;
    private IParameterValueLogic _parameterValueLogic;
    private IRepository<Parameter> _repository;
    private IExportDataAccess _exportDataAccess;
    private readonly IEventBusService _eventBus;

    public string _Constraint { get; set; }
    public event EventHandler<ExportProcessHandlerArgs> ProcessHandler;

    public ExportService(IRepository<Parameter> repository, IDbConstants dbConstants, IParameterValueLogic parameterValueLogic, IEventBusService eventBus, IExportDataAccess exportDataAccess)
    {
        _dbConstants = dbConstants;
        _parameterValueLogic = parameterValueLogic;
        _repository = repository;
        _eventBus = eventBus;
        _exportDataAccess = exportDataAccess;
    }

    public async Task Export(ExportModel model)
    {
        IExportWriter? writer = null;
        if (model.ExportReportType == ExportReportType.Excel)
        {
            writer = new ExcelExportWriter(model.OutputPath);
        }
        else if (model.ExportReportType == ExportReportType.CSV)
        {
            writer = new CSVExportWriter(model.OutputPath);
        }

        // Any other report type fails here, before any data is read.
        if (writer == null)
        {
            throw new Exception("Export type not supported");
        }

        List<IParameter> exportedParameters = null;
        bool isCustom = false;
        if (model.Type == ExportType.All)
        {

            // Entities are wrapped in DTOs so both branches hand the data access the same
            // IParameter list type.
            exportedParameters = (await _repository.GetAllAsync()).ToList().Select(p => new Dtos.ParameterDto(p)).ToList().Cast<IParameter>().ToList();

        }
        else
        {
            // Cast throws InvalidCastException if a header does not implement IParameter.
            exportedParameters = model.RecordHeaders.Cast<IParameter>().ToList();
            isCustom = true;
        }
        // Called by the data access as pages are written. Each value goes to the console and to
        // ExportProgress subscribers.
        Action<int> progressReport = (int progress) =>
        {
            Console.WriteLine("Progress: " + progress);
            _eventBus.PublishExportProgress(progress);
        };

        await _exportDataAccess.ExportPagedEavDataAsync(writer, model, exportedParameters, isCustom, progressReport);
    }

    public void Dispose()
    {
    }
}
