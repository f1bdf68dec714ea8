/*
 * Startup begins by configuring Serilog file logging, because the host builder and Startup write
 * to the static logger. Main then builds the Electron-enabled web host, applies database
 * migrations when the UpdateDatabase setting allows it, seeds the default data folder from its
 * original copy if that folder is absent, and runs the host until shutdown. Any exception before
 * or during the run goes to HandleStartupException, which also closes the Electron splash window.
 * The finally block flushes the log on every exit path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ElectronNET.API;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using Serilog;
using Serilog.Events;

namespace BelroNia.Electron
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // One PathConstants instance supplies the log folder and the data paths, so it must
            // exist before SetupLogging runs.
            var pathConstants = new PathConstants();

            // Configure logging
            SetupLogging(pathConstants);

            // This try block covers building, migration, seeding and running, so a failure in any
            // of them ends in HandleStartupException rather than an unhandled crash.
            try
            {
                Console.WriteLine("Starting host");

                // Build the host
                var host = CreateWebHostBuilder(args).Build();

                // Apply database migrations before running the application
                await MigrateDatabaseAsync(host);
                // Seeding happens only when nothing exists at DefaultData, so user data survives
                // restarts. Path.Exists is also true for a file, and an existing but empty folder
                // is not refilled.
                if (!Path.Exists(pathConstants.DefaultData))
                {
                    Directory.CreateDirectory(pathConstants.DefaultData);
                    CopyDirectory(pathConstants.OriginalDefaultData, pathConstants.DefaultData);

                }
                // Run the host
                await host.RunAsync();
            }
            catch (Exception ex)
            {
                HandleStartupException(ex);
            }
            finally
            {
                // Flushing here writes any buffered entries, including the Fatal entry from
                // HandleStartupException, before the process ends.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Log files go to the roaming app-data folder. Daily rolling puts the date in each file
        /// name. A file over 1073741824 bytes (1 GiB) starts a new file with a sequence suffix, and
        /// at most 31 files are kept. Events from Microsoft namespaces are kept only at Warning or
        /// above, while everything else is logged from Verbose.
        /// </summary>
        private static void SetupLogging(PathConstants pathConstants)
        {
            string logFolder = pathConstants.AppDataRoamingPath;
            string logFilePath = Path.Combine(logFolder, "log.txt");

            if (!Directory.Exists(logFolder))
            {
                Directory.CreateDirectory(logFolder);
            }

            Log.Logger = new LoggerConfiguration()
                .Enrich.FromLogContext()
                .MinimumLevel.Verbose()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .WriteTo.File(
                    logFilePath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    rollOnFileSizeLimit: true,
                    fileSizeLimitBytes: 1073741824,
                    retainedFileCountLimit: 31,
                    restrictedToMinimumLevel: LogEventLevel.Verbose)
                .CreateLogger();
        }

        /// <summary>
        /// The splash process is matched by the exact, case-sensitive window title "Splashscreen".
        /// Electron processes with any other title keep running.
        /// </summary>
        private static void HandleStartupException(Exception ex)
        {
            Console.WriteLine("Failed Starting host: " + ex.Message);
            Log.Error(ex.Message);

            var electronprocesses = Process.GetProcessesByName("Electron");
            foreach (var process in electronprocesses)
            {
                if (process.MainWindowTitle.Equals("Splashscreen"))
                {
                    process.Kill();
                }
            }

            Log.Fatal(ex, "Host terminated unexpectedly");
        }

        /// <summary>
        /// A separate scope is used so that the scoped unit of work and its DbContext are disposed
        /// once migration finishes.
        /// </summary>
        private static async Task MigrateDatabaseAsync(IHost host)
        {
            using var scope = host.Services.CreateScope();
            var serviceProvider = scope.ServiceProvider;

            try
            {
                var applicationLogic = serviceProvider.GetRequiredService<IApplicationLogic>();
                var unitOfWork = serviceProvider.GetRequiredService<IUnitOfWork>();
                // Read the UpdateDatabase setting
                var updateDatabaseSetting = applicationLogic.ReadFromAppSettings("UpdateDatabase");
                Log.Information("UpdateDatabase setting: " + updateDatabaseSetting);
                // Check if database migration is allowed
                if (string.IsNullOrEmpty(updateDatabaseSetting) || updateDatabaseSetting == "true")
                {
                    Log.Information("Starting database migration...");
                    // Perform database migration
                    await unitOfWork.DatabaseMigrate();
                    Log.Information("Database migration completed successfully.");
                    // Update the setting to prevent further migrations
                    applicationLogic.WriteToAppsettings("UpdateDatabase", "false");
                    Log.Information("Updated UpdateDatabase setting to false.");
                }
                else
                {
                    Log.Information("Database migration skipped (UpdateDatabase == false).");
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, and the host still starts with the database
                // in its current state.
                Log.Error(ex, "An error occurred during database migration.");
                Console.WriteLine("Connection to database failed: " + ex.Message);
            }
        }
        /// <summary>
        /// The shared appsettings.json is required, so a missing file makes Build throw into Main's
        /// catch. Command-line arguments are added after the JSON, so an argument with the same key
        /// overrides the file value.
        /// </summary>
        public static IHostBuilder CreateWebHostBuilder(string[] args)
        {
            var pathconstants = new PathConstants();
            Log.Information($"This is Production mode");
            return Host.CreateDefaultBuilder(args)
            .UseSerilog().ConfigureAppConfiguration((hostingContext, config) =>
            {
                var sharedConfigPath = Path.Combine(pathconstants.SharedFolder, "appsettings.json");
                Console.WriteLine("Path: " + sharedConfigPath);
                config.AddJsonFile(sharedConfigPath, optional: false, reloadOnChange: true);
                config.AddCommandLine(args);
            }).ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseElectron(args);
                webBuilder.UseStartup<Startup>();

            });
        }
        /// <summary>
        /// The copy is recursive and copies files before subfolders. With overwrite true, existing
        /// target files are replaced. With false, an existing file makes CopyTo throw IOException.
        /// A missing source throws DirectoryNotFoundException, which in Main reaches
        /// HandleStartupException.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destDir, bool overwrite = true)
        {
            DirectoryInfo source = new DirectoryInfo(sourceDir);

            if (!source.Exists)
            {
                throw new DirectoryNotFoundException("Source directory not found: " + sourceDir);
            }

            // Create destination directory
            Directory.CreateDirectory(destDir);

            // Copy files
            foreach (FileInfo file in source.GetFiles())
            {
                string targetFilePath = Path.Combine(destDir, file.Name);
                file.CopyTo(targetFilePath, overwrite);
            }

            // Copy subdirectories (recursively)
            foreach (DirectoryInfo subDir in source.GetDirectories())
            {
                string targetSubDir = Path.Combine(destDir, subDir.Name);
                CopyDirectory(subDir.FullName, targetSubDir, overwrite);
            }
        }
    }

}
