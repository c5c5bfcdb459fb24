/*
 * Entry point. It prepares a per-user data directory under the home folder, loads appsettings.json
 * from the bundle's Resources, starts Sentry and a Serilog logger, and exits early if another
 * process with the same name is running. It then builds MainHost with the Mac implementations of
 * token storage, default application and notifications, keeps the host's string localizer for the
 * menu, starts the host on a background task tied to a shared cancellation source, and hands the
 * main thread to AppKit. WaitForGracefulShutdownAsync does the reverse: it cancels that source,
 * awaits the host task and flushes the log.
 */
using AppKit;
using LocalFiles.Common;
using LocalFiles.Common.Interfaces;
using LocalFiles.Common.Models;
using LocalFiles.Mac.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Foundation;
using Sentry.Extensions.Logging;
using Serilog;
using Serilog.Events;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LocalFiles.Mac
{
    public class Program
    {
        /// <summary>
        /// StartAtLoginHelper registers this identifier plus ".Helper" as the login item.
        /// </summary>
        public const string BundleIdentifier = "net.telvalix.LocalFiles.Mac";

        /// <summary>
        /// Shared by Main and WaitForGracefulShutdownAsync; cancelling it is what stops the host.
        /// </summary>
        static CancellationTokenSource MainCancellationTokenSource { get; } = new CancellationTokenSource();
        /// <summary>
        /// Stays null if Main returns before starting the host, which the null check in
        /// WaitForGracefulShutdownAsync allows for.
        /// </summary>
        static Task? ApiServerTask;

        /// <summary>
        /// True only when the data directory was missing at startup.
        /// </summary>
        public static bool IsFirstRun { get; set; } = false;
        /// <summary>
        /// Assigned in Main before AppKit starts; null! only marks it as not set until then.
        /// </summary>
        public static IStringLocalizer<Localization> Localizer { get; private set; } = null!;

        public static void Main(string[] args)
        {
            var homeDirectoryUrl = NSFileManager.DefaultManager.GetHomeDirectoryForCurrentUser();

            // Throws when the home URL has no path. The data directory is a hidden folder directly
            // under the home directory.
            var applicationSupportDir = Path.Combine(homeDirectoryUrl.Path ?? throw new ArgumentException("Could not retrieve user's home directory!"), ".dortavo");

            if (!Directory.Exists(applicationSupportDir))
            {
                IsFirstRun = true;
                Directory.CreateDirectory(applicationSupportDir);
            }

            // Relative to the current directory, so this resolves only when the process starts
            // with the .app bundle root as its working directory.
            var appsettingsPath = Path.Combine(Environment.CurrentDirectory, "Contents/Resources/appsettings.json");

            var configuration = new ConfigurationBuilder()
                .AddJsonFile(appsettingsPath)
                .Build();

            // The ! assumes a Sentry section exists; without one the settings are null and the
            // lines reading them throw.
            var sentrySettings = configuration.GetSection("Sentry").Get<SentryConfig>()!;

            Sentry.SentrySdk.Init(o =>
            {
                o.Dsn = sentrySettings.DSN;
                o.TracesSampleRate = sentrySettings.TraceSampleRate;
            });

            const string logTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{SourceContext}] [{Level:u30}] {Message:l}{NewLine}{Exception}";

            // Everything down to Verbose is kept, except Microsoft namespaces, which are cut to
            // Warning. The file rolls daily and keeps 30 files, so about a month of logs.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Verbose()
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .WriteTo.Console(outputTemplate: logTemplate)
                .WriteTo.File(Path.Combine(applicationSupportDir, "log.txt"), outputTemplate: logTemplate, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30)
                .CreateLogger();

            var log = Log.ForContext<Program>();

            log.Information("Application starting...");

            // The count includes this process, so more than one means a second copy. That copy
            // returns here before the host or UI starts, which leaves ApiServerTask null.
            if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(System.Reflection.Assembly.GetEntryAssembly()!.Location)).Count() > 1)
            {
                Log.Information("Another instance is already running, exiting...");
                return;
            }

            var apiServerHost = new MainHost();

            // The lambda registers the Mac services and logging, and the localizer is then
            // resolved from what Initialize returns.
            Localizer = apiServerHost
                .Initialize((services, config) =>
                {
                    services.Configure<LocalFileStorageOptions>(opts =>
                    {
                        opts.DirectoryPath = applicationSupportDir;
                    });

                    services.AddSingleton<ISecureTokenStorage, MacSecureTokenStorage>();
                    services.AddSingleton<IDefaultApplication, MacDefaultApplication>();
                    services.AddSingleton<INotificationService, MacNotificationService>();

                    services.AddLogging(opts =>
                    {
                        opts
                            .AddSerilog(dispose: true)
                            .AddSentry(o =>
                            {
                                // The SDK was already started by SentrySdk.Init above. The level
                                // names come from configuration, and Enum.Parse throws on a name
                                // that LogLevel does not define.
                                o.InitializeSdk = false;
                                o.MinimumBreadcrumbLevel = Enum.Parse<LogLevel>(sentrySettings.MinimumBreadcrumbLevel);
                                o.MinimumEventLevel = Enum.Parse<LogLevel>(sentrySettings.MinimumEventLevel);
                            });
                    });

                    config.AddJsonFile(appsettingsPath);
                })
                .GetRequiredService<IStringLocalizer<Localization>>();

            // The host runs on the thread pool, because the main thread is handed to AppKit below.
            ApiServerTask = Task.Run(async () =>
            {
                await apiServerHost.RunAsync(MainCancellationTokenSource.Token);
            });

            NSApplication.Init();
            // NSApplication.Init must come first, and Main blocks here for the life of the app.
            NSApplication.Main(args);
        }

        public static async Task WaitForGracefulShutdownAsync()
        {
            var log = Log.ForContext<Program>();
            log.Information("Shutting down...");
            // Cancelling before the await is what makes the host task finish; awaiting first would
            // wait on a host that was never told to stop.
            MainCancellationTokenSource.Cancel();

            if (ApiServerTask != null)
            {
                await ApiServerTask;
            }

            log.Information("Finished");
            // Called last so the "Finished" entry is written out before the sinks close.
            Log.CloseAndFlush();
        }
    }
}
