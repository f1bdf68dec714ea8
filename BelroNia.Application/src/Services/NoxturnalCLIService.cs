/*
 * Opens a study in the registered desktop application and runs its command-line operations on
 * stored records. CommandCLIHandler loads the record by id and passes the model with the record's
 * FullPath to the CLI logic. It returns either a report list or a PDF path in the view model.
 */
using BelroNia.Application.Logic;
using BelroNia.Application.Types;
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using BelroNia.Application.Interfaces;
using BelroNia.Domain;
using Serilog;
using System;
using ClosedXML.Excel;
using System.Diagnostics;
using System.Threading.Channels;

namespace BelroNia.Application.Services;

public class NoxturnalCLIService : INoxturnalCLIService, IDisposable
{
    private INoxturnalCLILogic _noxturnalCLILogic;
    private IRecordRepository _recordRepository;
    private IApplicationLogic _applogic;
    public NoxturnalCLIService(INoxturnalCLILogic noxturnalCLILogic, IRecordRepository recordRepository, IApplicationLogic applogic)
    {
        _noxturnalCLILogic = noxturnalCLILogic;
        _recordRepository = recordRepository;
        _applogic = applogic;
    }

    public void OpenStudyInNoxturnal(string path)
    {
        try
        {
            // Starts the desktop application registered on this machine with the study path as its
            // only argument; a failure to launch is written to the console and passed to the caller.
            Process.Start(_applogic.GetNoxturnalApplicationRegisterPath, new[] { path });
        }
        catch (Exception e)
        {
            Console.WriteLine($"Error launching application: {e.Message}");
            throw;
        }
    }

    public async Task<NoxturnalCLIViewModel> CommandCLIHandler(NoxturnalCLIModel model)
    {
        var result = new NoxturnalCLIViewModel();
        // The record is loaded before the switch, so its FullPath locates the study for either
        // command.
        var record = await _recordRepository.GetByIdAsync(model.RecordId);

        // Command types other than ReportList and Report return an empty view model.
        switch (model.TypeCLI)
        {
            case NoxturnalCLIType.ReportList:
                result.ReportListResult = await _noxturnalCLILogic.CLI2ReportList(model, record.FullPath);
                break;
            case NoxturnalCLIType.Report:
                result.PDFPath = await _noxturnalCLILogic.CLI2Report(model, record.FullPath);
                break;
        }

        return result;
    }

    public void Dispose()
    {
    }
}
