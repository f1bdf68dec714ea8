/*
 * Runs one automatic scan as a console host and then shuts the host down. Main sets up file
 * logging and builds a host from CreateHostBuilder. Once the host has started,
 * StartApplicationAsync marks the scan state as scanning, has the singleton record logic sync
 * every datastore, waits for its exit event, records the finish time and stops the host. If the
 * host is stopped before that run completes, the stopping callback runs ExecuteFinalCleanup
 * instead, which stops all syncs and writes the same finish values.
 */
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Models;
using BelroNia.Application.Logic;
using BelroNia.Application.Services;
using BelroNia.Application.ViewModels;
using BelroNia.Infrastructure.DataAccess;
using BelroNia.Infrastructure.Persistence;
using BelroNia.Infrastructure.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using BelroNia.Domain.Entities;
using BelroNia.Application.Types;
using BelroNia.Infrastructure.Migrations;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
class Program
{
    /// <summary>
    /// Counts SendProcess events whose progress is Finished. It is static so that the event handler
    /// in StartApplicationAsync can update it without an instance.
    /// </summary>
    private static int _automaticCounter = 0;
    static async Task Main(string[] args)
    {
        IServiceScopeFactory scopeFactory;
        PathConstants pathConstants = new();
        // Set to true only after StartApplicationAsync returns. The stopping callback reads it to
        // decide whether the scan was cut short and needs ExecuteFinalCleanup.
        bool cleanFinish = false;
        // **Configure Logging (Serilog)**
        var logFolder = pathConstants.AppDataRoamingPath;
        var logFilePath = Path.Combine(logFolder, "log_auto_scan.txt");

        // The folder is created first because the file sink writes into it. CreateDirectory also
        // creates any missing parent folders.
        if (!Directory.Exists(logFolder))
        {
            Directory.CreateDirectory(logFolder);
        }

        // The logger is built before the host so that the log call inside CreateHostBuilder
        // already reaches the file. Daily rolling inserts the date into the file name and keeps
        // the newest 31 files. Each day's file is capped at 1073741824 bytes (1 GiB), and with
        // rollOnFileSizeLimit false, later events that day are dropped once the cap is reached.
        // Microsoft categories log only Warning and above.
        Log.Logger = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .MinimumLevel.Verbose()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .WriteTo.File(
                logFilePath,
                restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose,
                outputTemplate:
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1073741824,
                rollOnFileSizeLimit: false,
                shared: false,
                flushToDiskInterval: null,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31)
            .CreateLogger();
        

        var host = CreateHostBuilder(args).Build();
        try
        {
            scopeFactory = host.Services.GetRequiredService<IServiceScopeFactory>();

            var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            // **Register callbacks for ApplicationStarted and ApplicationStopping**
            lifetime.ApplicationStarted.Register(async () =>
            {
                

                // The lambda is converted to an Action, so the callback hands control back to the
                // host at its first incomplete await. The scan then continues while RunAsync keeps
                // the host alive.
                await StartApplicationAsync(scopeFactory);
                Log.Information("Exit");
                cleanFinish = true;

                // Stopping the host raises ApplicationStopping, and by then cleanFinish is
                // already true, so ExecuteFinalCleanup is skipped on a normal finish.
                await host.StopAsync(); // Gracefully stop the host
                

            });

            // Raised both by the StopAsync call above and by an outside stop such as Ctrl+C under
            // the default console lifetime. cleanFinish tells the two cases apart.
            lifetime.ApplicationStopping.Register(async () =>
            {
                Console.WriteLine("⚠️ Application Stopping: Performing cleanup...");

                if (cleanFinish == false)
                {
                    ExecuteFinalCleanup(scopeFactory);
                }

                await OnApplicationStopping();


            });

            Console.WriteLine("🔄 Configuring services...");
            // RunAsync returns only after the host has stopped, which on the normal path happens
            // through the StopAsync call in the started callback. The finally block then disposes
            // the host.
            await host.RunAsync(); // This will call ApplicationStarted after initialization
        }
        finally
        {
            host?.Dispose();
        }
    }


    /// <summary>
    /// Adds configuration on top of the default builder's sources. The shared appsettings.json is
    /// optional and reloads on change. appsettings.{environment}.json is added later, so it
    /// overrides keys with the same name. The record logic and event bus are singletons, so their
    /// events and state outlive the scopes that resolve them.
    /// </summary>
    private static IHostBuilder CreateHostBuilder(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
           .ConfigureAppConfiguration((context, config) =>
           {
               var pathConstants = new PathConstants();
               var jsonPath = "";
               jsonPath = Path.Combine(pathConstants.SharedFolder, "appsettings.json");

               Log.Information("App Config path: " + jsonPath);
               // The existence check only prints to the console; a missing file is tolerated
               // because the source is optional.
               if (Path.Exists(jsonPath))
               {
                   Console.WriteLine("Exists");
               }
               config.AddJsonFile(jsonPath, optional: true, reloadOnChange: true);
               var env = context.HostingEnvironment.EnvironmentName;
               config.AddJsonFile($"appsettings.{env}.json", optional: true);
           })
           .ConfigureServices((context, services) =>
           {
               var configuration = context.Configuration;

               // Register Services
               services.AddTransient<IPathConstants, PathConstants>();
               services.AddTransient<IDbConstants, DbConstants>();
               services.AddTransient<INoxturnalCmdConstants, NoxturnalCmdConstants>();

               // The context is scoped and reads the productionDB connection string, so each scope
               // created in Program gets its own context.
               services.AddDbContext<Context>(options =>
                       options.UseSqlServer(configuration.GetConnectionString("productionDB")),
                       ServiceLifetime.Scoped, ServiceLifetime.Scoped
               );
               services.AddTransient<IParamerterTypeParser, ParamerterTypeParser>();
               services.AddTransient<IApplicationLogic, ApplicationLogic>();
               services.AddScoped<IUnitOfWork, UnitOfWork>();
               // The open generic registration covers any entity type. The four closed
               // registrations below map to the same Repository<T> for their entities.
               services.AddScoped(typeof(IRepository<>), typeof(Repository<>));
               services.AddScoped<IRepository<Parameter>, Repository<Parameter>>();
               services.AddScoped<IRepository<Record>, Repository<Record>>();
               services.AddScoped<IRepository<Preset>, Repository<Preset>>();
               services.AddScoped<IRepository<ParametersValue>, Repository<ParametersValue>>();


               services.AddScoped<IDatastoreRepository, DatastoreRepository>();
               services.AddScoped<IParameterValuesRepository, ParameterValuesRepository>();
               services.AddScoped<IRecordRepository, RecordRepository>();
               services.AddScoped<IPresetRepository, PresetRepository>();
               services.AddScoped<IParameterRepository, ParameterRepository>();

               services.AddScoped<IBuildAndExecuteSQLProcedure, BuildAndExecuteSQLProcedure>();
               services.AddScoped<IDatabaseConfigurationAndModification, DatabaseConfigurationAndModification>();
               services.AddScoped<IExportDataAccess, ExportDataAccess>();
               services.AddScoped<IParameterDataAccess, ParameterDataAccess>();
               services.AddScoped<IRecordDataAccess, RecordDataAccess>();

               services.AddTransient<IParameterValueLogic, ParameterValueLogic>();
               services.AddTransient<INoxturnalCmdLogic, NoxturnalCmdLogic>();
               services.AddTransient<INoxturnalCLILogic, NoxturnalCLILogic>();
               services.AddTransient<IDataStoreLogic, DatastoreLogic>();
               services.AddTransient<IErrorMessage2StatusCode, ErrorMessage2StatusCode>();
               services.AddTransient<IRecordManager, RecordManager>();

               services.AddSingleton<IEventBusService, EventBusService>();
               // As a singleton, the instance whose events StartApplicationAsync subscribes to is
               // the one every scope resolves. The handlers therefore stay attached after that
               // scope is disposed.
               services.AddSingleton<IRecordLogic, RecordLogic>();
               services.AddScoped<IDatastoreService, DatastoreService>();
               services.AddScoped<IAmplitudeLoggerService, AmplitudeLoggerService>();
               services.AddScoped<IParameterService, ParameterService>();
               services.AddScoped<IRecordService, RecordService>();
               services.AddScoped<IDatabaseService, DatabaseService>();
               services.AddScoped<IExportService, ExportService>();
               services.AddScoped<IPresetService, PresetService>();
               services.AddScoped<ISettingsService, SettingsService>();
               services.AddScoped<IAutomaticScanService, AutomaticScanService>();
               services.AddScoped<INoxturnalCLIService, NoxturnalCLIService>();
        })
           .UseSerilog();
    }
    /// <summary>
    /// Completes only after the record logic raises ExitHandler, which sets tcs. The result is
    /// always true, including when an exception is caught. Handlers are attached before any sync
    /// starts, so progress and exit events raised during the syncs reach them. Whatever happens,
    /// the finally block writes the finish timestamp and clears IsScanning in the scan state file.
    /// </summary>
    private static async Task<bool> StartApplicationAsync(IServiceScopeFactory scopeFactory)
     {
        var tcs = new TaskCompletionSource<bool>();
        
        try
         {
             // Disposed when the try block ends, before finally runs, which is why finally creates
             // its own scope.
             using var topScope = scopeFactory.CreateScope();

             var recordLogic = topScope.ServiceProvider.GetRequiredService<IRecordLogic>();
             var applicationLogic = topScope.ServiceProvider.GetRequiredService<IApplicationLogic>();
             var dataStoreService = topScope.ServiceProvider.GetRequiredService<IDatastoreService>();
             // Each progress event is counted and then logged as JSON built from five of its
             // fields. Exceptions are caught and logged so they do not propagate out of the
             // handler.
             recordLogic.SendProcess += (_, args) =>
             {
                try
                {
                    AutomaticScanCountSuccessRecords(args.RecordProgress);
                    var json = JsonSerializer.Serialize(new { args.ParentId, args.IsProcess, args.RecordId, args.Failed, args.Success });
                    Serilog.Log.Information("Process directory: {Json}", json);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "SendProcess");
                }
             };

             recordLogic.MessageHandler += (_, args) =>
             {
                 try
                 {
                     // Messages without an exception are ignored; only errors reach the log.
                     if (args != null && args.Exception != null)
                     {
                         Serilog.Log.Error(args.Exception, "MessageHandler");
                     }
                 }
                 catch (Exception ex)
                 {
                    Serilog.Log.Error(ex, "Message Handler");
                 }
             };

             recordLogic.ExitHandler += (_, args) =>
             {
                try
                {
                    // TrySetResult, unlike SetResult, lets ExitHandler be raised more than once
                    // without throwing; only the first call completes the task.
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error("ExitHandler: {Error}", ex.Message);
                    tcs.TrySetResult(true);
                }
             };

             // **Call SyncAllDatastoreAndExit**
             Serilog.Log.Information("✅ SyncAllDatastoreAndExit started.");

             using var scope = scopeFactory.CreateScope();
             var automaticScanService = scope.ServiceProvider.GetRequiredService<IAutomaticScanService>();
            
             // Marks the scan as running in the scan state file, not in appsettings.json. The
             // finally block and ExecuteFinalCleanup set it back to false.
             var appsettings = new Dictionary<string, object>
                    {
                        { $"ScanSchedule:IsScanning", true }
                    };
             applicationLogic.AddOrUpdateAppSettings(appsettings,applicationLogic.GetBelroNiaScanStatePath);
            Serilog.Log.Information("IsScanning updated in scan_state");
            var datasets = await dataStoreService.GetAllDatastoreItems(true);
             recordLogic.ExitWhenFinished();
            Serilog.Log.Information("Active datasets" + datasets.Count);
            // Datastores are synced one at a time, each awaited before the next starts. With an
            // empty list the loop is skipped and the code goes straight to the delay and the final
            // check.
            for (int i = 0; i < datasets.Count; i++)
             {
                SyncProcessModel syncProcessModel = new();
                syncProcessModel.Action = ProcessAction.AutomaticScan;
                 syncProcessModel.Id = datasets[i].Id;
                Serilog.Log.Information("Folder Sync" + datasets[i].Count);
                await recordLogic.SyncFolder(syncProcessModel);
            }
            Serilog.Log.Information("SyncAllDatastoreAndExit Delay");

            // Waits 5000 ms (5 s) after the last SyncFolder returns before asking the record logic
            // to check for unfinished tasks and exit.
            await Task.Delay(5000);
            Serilog.Log.Information("CheckIfAllTasksAreFinishedAndExit");
            await recordLogic.CheckIfAllTasksAreFinishedAndExit();

            // Waits here until ExitHandler fires. If the record logic never raises it, this await
            // does not complete and the finally block is not reached.
            return await tcs.Task;
         }
         catch (Exception ex)
         {
            Log.Error(ex, "❌ Error in StartApplicationAsync.");
             // Errors are logged and reported as true, the same value as a normal finish, so the
             // result does not tell them apart.
             return true;
         }
         finally
         {
             using var scope = scopeFactory.CreateScope();
             var applicationLogic = scope.ServiceProvider.GetRequiredService<IApplicationLogic>();

             // The round-trip format "o" gives a sortable ISO 8601 timestamp with offset, unlike
             // the 12-hour format used in AutoScanService.
             var timestamp = DateTime.Now.ToString("o");
            Serilog.Log.Information("✅ SyncAllDatastoreAndExit completed.");
            var appsettings = new Dictionary<string, object>
                    {
                        { $"ScanSchedule:LastAutomaticScanning", timestamp },
                        { $"ScanSchedule:IsScanning", false }
                    };
             applicationLogic.AddOrUpdateAppSettings(appsettings,applicationLogic.GetBelroNiaScanStatePath);
             Serilog.Log.Information("🚪 Scan_state updated with {Timestamp}", timestamp);
             
         }
     }

    private static void AutomaticScanCountSuccessRecords(RecordProgress progress)
    {
        if (progress == RecordProgress.Finished)
        {
            _automaticCounter++;
        }
    }

    /// <summary>
    /// Called only from the stopping callback when the normal run has not finished. StopAllSync is
    /// waited synchronously, so a failure surfaces as an AggregateException in the catch. In that
    /// case the scan state keys are not written, because they follow in the same try block.
    /// </summary>
    private static void ExecuteFinalCleanup(IServiceScopeFactory scopeFactory)
    {
        try
        {
            using var scope = scopeFactory.CreateScope();
            var automaticScanService = scope.ServiceProvider.GetRequiredService<IAutomaticScanService>();


            automaticScanService.StopAllSync().Wait();


            var applicationLogic = scope.ServiceProvider.GetRequiredService<IApplicationLogic>();
            var timestamp = DateTime.Now.ToString("o");
            Log.Information("SyncAllDatastoreAndExit completed.");

            var appsettings = new Dictionary<string, object>
                    {
                        { $"ScanSchedule:LastAutomaticScanning", timestamp  },
                        { $"ScanSchedule:IsScanning", false }
                    };
            applicationLogic.AddOrUpdateAppSettings(appsettings, applicationLogic.GetBelroNiaScanStatePath);
            Log.Information("🚪 Scan_state updated with {Timestamp}", timestamp);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "❌ Error in final cleanup logic.");
        }
    }


    private static void ExitApplication()
    {
        Log.Information("🛑 Application shutting down...");
        Environment.Exit(0);
    }

    /// <summary>
    /// Runs on every stop, after any final cleanup. The 1000 ms delay only holds the stopping
    /// callback before the completion message is logged.
    /// </summary>
    private static async Task OnApplicationStopping()
    {
        Log.Information("🔄 Cleaning up resources before exiting...");
        await Task.Delay(1000);

        Log.Information("✅ Cleanup complete.");
    }
}
