using LocalFiles.Common.Helpers;
using LocalFiles.Common.Interfaces;
using LocalFiles.Common.Models;
using LocalFiles.Common.Services;
using Microsoft.Extensions.Options;

namespace LocalFiles.Common;

/// <summary>
/// Builds the local web service with the back end's own services, and runs it beside the storage,
/// change detector and orchestrator loops.
/// </summary>
public class MainHost
{
    private WebApplication? _app;

    /// <summary>
    /// The caller adds its platform services, its logging and its settings; the default logging
    /// providers are cleared first, so the caller's logging is the one in force.
    /// </summary>
    public IServiceProvider Initialize(Action<IServiceCollection, IConfigurationBuilder> configure)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<IHostLifetime, ProgramLifetime>();

        builder.Services.AddSingleton<ILocalFileStorage, LocalFileStorage>();
        builder.Services.AddSingleton<ITelvaLixApiClient, TelvaLixApiClient>();
        builder.Services.AddSingleton<Orchestrator>();
        builder.Services.AddSingleton<FileChangeDetector>();
        builder.Services.AddLocalization();
        builder.Services.AddControllers().AddApplicationPart(typeof(MainHost).Assembly);
        builder.Services.AddCors();
        builder.Services.Configure<RequestAuthorizationOptions>(builder.Configuration.GetSection(nameof(RequestAuthorizationOptions)));

        configure(builder.Services, builder.Configuration);

        _app = builder.Build();
        _app.UseCustomAuthorization();
        // The callers are pages of the whitelisted sites, so a browser's preflight is answered
        // for those origins only.
        var authorization = _app.Services.GetRequiredService<IOptions<RequestAuthorizationOptions>>();
        _app.UseCors(policy => policy
            .SetIsOriginAllowed(origin => OriginWhitelistMatcher.OriginMatches(origin, authorization.Value.WhitelistedDomains))
            .AllowAnyHeader()
            .AllowAnyMethod());
        _app.MapControllers();

        return _app.Services;
    }

    /// <summary>
    /// Runs the loops and the web service until the token is cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var app = _app ?? throw new InvalidOperationException("MainHost is not initialized");

        var loops = Task.WhenAll(
            app.Services.GetRequiredService<ILocalFileStorage>().StartAsync(cancellationToken),
            app.Services.GetRequiredService<FileChangeDetector>().StartAsync(cancellationToken),
            app.Services.GetRequiredService<Orchestrator>().StartAsync(cancellationToken));

        // Stopped but not disposed: the caller's logging stays open until the caller closes it.
        await app.StartAsync(cancellationToken);
        await app.WaitForShutdownAsync(cancellationToken);
        await loops;
    }

    /// <summary>
    /// The program ends the service through the token that RunAsync takes, so the web host does
    /// not take over the process's signals.
    /// </summary>
    private class ProgramLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
