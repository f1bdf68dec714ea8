/*
 * The DI container and the HTTP pipeline are set up here for the host that Program builds. The
 * pipeline serves the built single-page client from ClientApp/dist/browser and assets from
 * wwwroot. It also serves MVC controllers and falls back to index.html for client-side routes. The
 * DbContext, repositories and most services are scoped, so each request or scope shares one
 * context, while IEventBusService, IRecordLogic and IElectronService are singletons that live for
 * the whole application. When Configure finishes, a background task opens the Electron window and
 * then reports an application-start event through the amplitude logger, first filling in location
 * settings if the country is unknown.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using BelroNia.Application.Constants;
using BelroNia.Application.Interfaces;
using BelroNia.Application.Logic;
using BelroNia.Application.Services;
using BelroNia.Domain.Entities;
using BelroNia.Electron.Services;
using BelroNia.Infrastructure.DataAccess;
using BelroNia.Infrastructure.Persistence;
using BelroNia.Infrastructure.Repositories;
using Serilog;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BelroNia.Electron
{
    public class Startup
    {
        /// <summary>
        /// The configuration arrives already merged from the shared appsettings.json and the
        /// command-line arguments added in Program.
        /// </summary>
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            Log.Information("Startup");
        }

        public IConfiguration Configuration { get; }


        public void ConfigureServices(IServiceCollection services)
        {

            services.AddMvc(options => options.EnableEndpointRouting = false);
            services.AddTransient<IPathConstants, PathConstants>();
            services.AddTransient<IDbConstants, DbConstants>();
            services.AddTransient<INoxturnalCmdConstants, NoxturnalCmdConstants>();

            // The connection string is read from ConnectionStrings:productionDB. Both the context
            // and its options are scoped, so each scope gets its own context instance.
            services.AddDbContext<Context>(options => options.UseSqlServer(Configuration.GetConnectionString("productionDB")), ServiceLifetime.Scoped, ServiceLifetime.Scoped);


            services.AddTransient<IParamerterTypeParser, ParamerterTypeParser>();
            services.AddTransient<IApplicationLogic, ApplicationLogic>();
            services.AddScoped<IUnitOfWork, UnitOfWork>();
            // The open generic registration serves IRepository<T> for any entity type. The four
            // closed registrations that follow are what resolve for those four entity types.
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
            services.AddTransient<BelroNia.Application.Models.IRecordManager, BelroNia.Application.Models.RecordManager>();
            // These singletons are created once, and their state is shared across every scope and
            // request.
            services.AddSingleton<IEventBusService, EventBusService>();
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
            services.AddSingleton<IElectronService, ElectronService>();
            services.AddScoped<INoxturnalCLIService, NoxturnalCLIService>();

            // The AllowLocalhost policy accepts any loopback origin on any port and any scheme.
            services.AddCors(options =>
            {
                options.AddPolicy("AllowLocalhost", policy =>
                {
                    policy.SetIsOriginAllowed(IsLoopbackOrigin)
                          .AllowAnyMethod()
                          .AllowAnyHeader();
                });

                options.AddPolicy("AllowAngular", builder =>
                {
                    builder.WithOrigins("http://localhost:4200")  // Update with your Angular app's URL
                           .AllowAnyHeader()
                           .AllowAnyMethod();
                });
            });

            // This registers the SPA static file provider with the same folder that Configure
            // serves through its own PhysicalFileProvider.
            services.AddSpaStaticFiles(configuration =>
            {
                configuration.RootPath = "ClientApp/dist/browser";
            });
            services.AddControllers();
        }
        private static bool IsLoopbackOrigin(string origin)
        {
            return Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.IsLoopback;
        }

        /// <summary>
        /// Middleware order matters here. The exception handler comes first so it catches errors
        /// from everything after it. CORS comes before static files and endpoints so their
        /// responses carry CORS headers. UseDefaultFiles must precede UseStaticFiles, because it
        /// rewrites "/" to "/index.html" for the static file middleware to serve.
        /// </summary>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseExceptionHandler("/Error");

            app.UseCors("AllowLocalhost");

            // Serve default files and static files from ClientApp/dist/browser folder
            var customWebRootPath = Path.Combine(Directory.GetCurrentDirectory(), "ClientApp", "dist", "browser");
            Log.Information("customWebRootPath: " + customWebRootPath);
            var customFileProvider = new PhysicalFileProvider(customWebRootPath);

            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = customFileProvider });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = customFileProvider });

            // Serve files from the wwwroot folder for /assets
            var wwwRootfileProvider = new PhysicalFileProvider(Path.Combine(env.ContentRootPath, "wwwroot"));
            Console.WriteLine("wwwRootfileProvider: " + wwwRootfileProvider);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = wwwRootfileProvider,
                RequestPath = "/assets"
            });

            app.UseRouting();

            app.UseEndpoints(endpoints =>
            {
                // MapFallbackToFile matches only paths without a file extension that no controller
                // handles. A deep link such as "/records/5" therefore returns index.html, and the
                // client router takes over.
                endpoints.MapControllers();

                // Always serve index.html for SPA fallback
                endpoints.MapFallbackToFile("index.html");
            });


            Log.Information("Statrup run electron and amplitude");
            // StartNew with an async lambda is not awaited, so Configure returns at once and host
            // startup continues while Electron launches. Because the two steps run in sequence, an
            // exception from the Electron start also skips the amplitude step.
            Task.Factory.StartNew(async () =>
            {
                try
                {
                    await ConfigureAndStartElectron(app);
                    await LoadAmplitudeLogger(app);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error while starting Electron or Amplitude logger.");
                }
            });

        }

        /// <summary>
        /// Events registers the handlers before RunElectron opens the window. Because
        /// IElectronService is a singleton, disposing the scope afterward does not dispose it.
        /// </summary>
        private async Task ConfigureAndStartElectron(IApplicationBuilder app)
        {
            using (var serviceScope = app.ApplicationServices.CreateScope())
            {
                var electron = serviceScope.ServiceProvider.GetRequiredService<IElectronService>();
                electron.Events();
                await electron.RunElectron();
                await electron.ProcessCheck(false);
            }
        }

        /// <summary>
        /// The location lookup runs only when Country is missing, empty or "Unknown". A successful
        /// lookup writes Country, Latitude, Longitude and City, so later starts skip it. A null
        /// result writes nothing, and the lookup is retried on the next start.
        /// </summary>
        private async Task LoadAmplitudeLogger(IApplicationBuilder app)
        {
            using var serviceScope = app.ApplicationServices.CreateScope();
            var applicationLogic = serviceScope.ServiceProvider.GetRequiredService<IApplicationLogic>();
            var country = applicationLogic.ReadFromAppSettings("Country");
            if ((string.IsNullOrEmpty(country) || country == "Unknown"))
            {
                var amplitudeLoggerService = serviceScope.ServiceProvider.GetRequiredService<IAmplitudeLoggerService>();

                var geoLocation = await amplitudeLoggerService.GetCountryAsync();
                if (geoLocation != null)
                {
                    applicationLogic.AddOrUpdateAppSetting("Country", geoLocation.country, applicationLogic.GetBelroNiaAppsettingsPath);
                    applicationLogic.AddOrUpdateAppSetting("Latitude", geoLocation.lat, applicationLogic.GetBelroNiaAppsettingsPath);
                    applicationLogic.AddOrUpdateAppSetting("Longitude", geoLocation.lon, applicationLogic.GetBelroNiaAppsettingsPath);
                    applicationLogic.AddOrUpdateAppSetting("City", geoLocation.city, applicationLogic.GetBelroNiaAppsettingsPath);
                }
            }


            // Inside the same scope this resolves the same scoped instance used for the lookup.
            // The start event is sent on every launch, whether or not a lookup happened.
            var amplitudeLogger = serviceScope.ServiceProvider.GetRequiredService<IAmplitudeLoggerService>();
            // This waits for the event to be sent before the service is disposed on the next line.
            amplitudeLogger.TrackEvent("start_application", "").GetAwaiter().GetResult();
            amplitudeLogger.Dispose();
            


        }

        private async Task SyncAllDatastoreAndExit(IApplicationBuilder app)
        {
            using (var serviceScope = app.ApplicationServices.GetRequiredService<IServiceScopeFactory>().CreateScope())
            {
                try
                {
                    using (var datastoreService = serviceScope.ServiceProvider.GetService<IDatastoreService>())
                    {
                        var datasets = await datastoreService.GetAllDatastoreItems(true);
                        using (var recordLogic = serviceScope.ServiceProvider.GetService<IRecordLogic>())
                        {
                            recordLogic.ExitWhenFinished();
                        }
                        using (var recordService = serviceScope.ServiceProvider.GetService<IRecordService>())
                        {
                            for (var i = 0; i < datasets.Count; i++)
                            {
                                await recordService.SetAllRecordSync(new Guid(datasets[i].Id), false);
                                var model = new SyncProcessModel()
                                {
                                    Action = Application.Types.ProcessAction.Exit,
                                    Id = datasets[i].Id,

                                };

                                await datastoreService.FolderSync(model);

                            }
                        }

                    }


                }
                catch (Exception e)
                {
                    Log.Error(e.Message);
                }
            }
        }
    }
}
