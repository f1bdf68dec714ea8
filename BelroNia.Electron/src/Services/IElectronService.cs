/*
 * Declares desktop-shell operations: message and question boxes, error handling, window and menu
 * setup, dataset and preset import, headless datastore sync and study opening. It extends
 * IDisposable, so whoever owns an instance must dispose it. The controllers here call
 * HandlingError, WarningWithoutWindow, GetDateAndVersion, CloseProcessCheckWindow and
 * IsWindowOpen.
 */
using BelroNia.Application.Handlers;
using BelroNia.Application.Models;
using BelroNia.Application.ViewModels;
using BelroNia.Domain.Entities;
using ElectronNET.API;
using ElectronNET.API.Entities;
using System;
using System.Threading.Tasks;

namespace BelroNia.Electron.Services
{
    public interface IElectronService : IDisposable
    {
        Task CreateDataSet(string[] files);
        Task<bool> CheckForSyncArg();
        Task SyncDatastoreHeadless();
        void AddToDataSets(DataSet data);
        Task<int> ImportPreset(string file);
        void HandlingError(Exception ex);
        Task RunElectron();
        void Events();
        Task ProcessCheck(bool forced);
        void ErrorBox(string title, string message);
        Task Warning(string title, string message, MessageBoxType type, BrowserWindow mainWindow);
        Task WarningWithoutWindow(string title, string message, MessageBoxType type);
        /// <summary>
        /// WarningBox and QuestionBox, unlike Warning, return an int result and take the window
        /// that owns the dialog.
        /// </summary>
        Task<int> WarningBox(string title, string message, string[] buttons, BrowserWindow mainWindow);
        Task<int> QuestionBox(string title, string message, string[] buttons, BrowserWindow mainWindow);
        Task OpenStudyInNoxturnal(int recordId);
        Task GetDefaultParameters();
        Task ElectronBootstrap();
        void CreateMenu();
        Task<NoxturnalCLIViewModel> GetReportList(CLIReportListModel reportList);
        void OnSendReportList(object sender, ReportListHandler reportListHandler);
        ReleasedModel GetDateAndVersion();
        void CloseProcessCheckWindow();
        void ExitApplication();
        bool IsWindowOpen { get; }
    }
}
