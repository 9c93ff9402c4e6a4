/*
 * A plugin entry point whose constructor sets the host culture and adds a resolver that loads
 * dependency assemblies from the plugin folder. It then forces TLS 1.2 and builds a DI container
 * holding a leveled logger, a named HTTP client with a retry policy, a scoped WebKassa client and
 * a database context factory. Finally it registers a cash register factory with the host. If setup
 * throws a license or payment system registration exception, the plugin logs it and asks the host
 * to shut it down. Culture subscriptions and the factory registration are collected so that
 * Dispose releases them together with the container.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Disposables;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Extensions.Http;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKassaKzPlugin.Helpers;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using ServiceCollection = Microsoft.Extensions.DependencyInjection.ServiceCollection;
using ServiceProviderServiceExtensions = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions;


namespace Brarovo.Front.Api.WebKassaKzPlugin;

[PluginLicenseModuleId(21109701)]
public class EntryPoint : IFrontPlugin, IDisposable
{
    /// <summary>
    /// The same name is used to register and to create the client, so the configured base address,
    /// headers and retry policy apply only while both uses match.
    /// </summary>
    private const string HttpClientName = "WebKassaHttpClient";
    private readonly CompositeDisposable _subscriptions;
    private readonly IServiceProvider _serviceProvider;
    private readonly IPluginLogger _logger;
    private readonly WebKassaCashRegisterFactory _cashRegisterFactory;

    public EntryPoint()
    {
        try
        {
            // Called with no arguments, so the culture comes from the host terminal settings
            // before anything else runs.
            ReinitializeCultureSubscribe();

            var pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                                  ?? AppDomain.CurrentDomain.BaseDirectory;

            // Maps a requested assembly to its simple name plus ".dll" in the plugin folder and
            // ignores the version, so a request for Polly at any version loads Polly.dll.
            // Returning null lets resolution fail normally.
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                var assemblyName = new AssemblyName(args.Name).Name + ".dll";
                var assemblyPath = Path.Combine(pluginDirectory, assemblyName);

                if (!File.Exists(assemblyPath))
                    return null;

                return Assembly.LoadFrom(assemblyPath);
            };

            // These ServicePointManager settings are process-wide, so they also affect the host.
            // Assigning Tls12 replaces the protocol set rather than adding to it.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // _logger is still null here, so this message goes to the host log.
            LogInfo($"{nameof(EntryPoint)}.ctor :: Constructor called");

            var services = new ServiceCollection();

            _subscriptions = new CompositeDisposable();

            ConfigureServices(services);

            _serviceProvider = services.BuildServiceProvider();

            // From here on, LogInfo and LogWarn use the plugin logger.
            _logger = ServiceProviderServiceExtensions.GetRequiredService<IPluginLogger>(_serviceProvider);

            _cashRegisterFactory = new WebKassaCashRegisterFactory(_serviceProvider);

            JsonExtension.Logger = _logger;

            _subscriptions.Add(PluginContext.Notifications.CurrentCultureChanged.Subscribe(x => ReinitializeCultureSubscribe(x.Item1, x.Item2)));

            _subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory(_cashRegisterFactory));
        }
        catch (LicenseRestrictionException ex)
        {
            // If setup failed before _logger was assigned, this falls back to the host log. Fields
            // assigned after the failing step stay null.
            LogWarn(ex.Message);
            PluginContext.Shutdown(ex.Message);
        }
        catch (PaymentSystemRegistrationException ex)
        {
            LogWarn(ex.Message);
            PluginContext.Shutdown(ex.Message);
        }
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        PluginContext.Log.Info("EntryPoint.ConfigureServices :: Method call");

        // Matching ignores case. A missing value or one that names no LogLevel member gives Info.
        if (!Enum.TryParse(Properties.Settings.Default.LogLevel ?? "Info", true, out LogLevel logLevel))
            logLevel = LogLevel.Info;

        // The level is read once here, so changing the setting later does not affect this logger.
        services.AddSingleton<IPluginLogger>(_ => new PluginLogger(logLevel));

        services.AddHttpClient(HttpClientName, client =>
        {
            // HttpClient.Timeout covers the whole handler pipeline, so all retry attempts share
            // these ten minutes.
            client.Timeout = TimeSpan.FromMinutes(10);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("braratroAgent");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.BaseAddress = new Uri("https://devkkm.webkassa.kz");
        }).AddPolicyHandler(GetRetryPolicy());

        // Each scope gets its own wrapper around a client taken from the factory under the shared
        // name.
        services.AddScoped(sp =>
        {
            var httpClient = sp.GetService<IHttpClientFactory>().CreateClient(HttpClientName);
            var logger = sp.GetService<IPluginLogger>();
            return new Services.Client.WebKassaHttpClient(httpClient, logger);
        });

        services.AddScoped<Services.Sql.IWebKassaDbContextFactory, Services.Sql.WebKassaDbContextFactory>();
    }

    private static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy()
    {
        // Retries on network errors, 5xx responses, 408 and 429, up to three times, which makes
        // four attempts in all.
        return HttpPolicyExtensions
            .HandleTransientHttpError()
            .OrResult(msg =>
                msg.StatusCode == HttpStatusCode.RequestTimeout ||
                msg.StatusCode == (HttpStatusCode)429)
            .WaitAndRetryAsync(
                3,
                (retryAttempt, outcome, context) =>
                {
                    // A Retry-After delta is used as given. A Retry-After date becomes the time
                    // remaining until it, and a date already past falls through to the default.
                    var retryAfter = outcome.Result?.Headers?.RetryAfter;

                    if (retryAfter != null)
                    {
                        if (retryAfter.Delta.HasValue)
                            return retryAfter.Delta.Value;

                        if (retryAfter.Date.HasValue)
                        {
                            var delta = retryAfter.Date.Value - DateTimeOffset.UtcNow;
                            if (delta > TimeSpan.Zero)
                                return delta;
                        }
                    }

                    // The default delay grows linearly: 1s, then 2s, then 3s.
                    return TimeSpan.FromSeconds(retryAttempt);
                },
                (outcome, timespan, retryCount, context) =>
                {
                    // Uses the status code when there is a response, and otherwise the exception
                    // type name.
                    var statusCode = outcome.Result?.StatusCode.ToString() ??
                                     outcome.Exception?.GetType().Name ?? "Unknown";

                    PluginContext.Log.Warn($"HTTP retry attempt {retryCount} after {timespan.TotalSeconds}s (Status: {statusCode})");
                    return Task.CompletedTask;
                });
    }

    /// <summary>
    /// Falls back to the host log whenever the plugin logger is not available.
    /// </summary>
    private void LogInfo(string message)
    {
        if (_logger != null)
            _logger.Info(message);
        else
            PluginContext.Log.Info(message);
    }

    private void LogWarn(string message)
    {
        if (_logger != null)
            _logger.Warn(message);
        else
            PluginContext.Log.Warn(message);
    }

    private void LogError(string message, Exception ex = null)
    {
        if (_logger != null)
            _logger.Error(message, ex);
        else if (ex != null)
            PluginContext.Log.Error(message, ex);
        else
            PluginContext.Log.Error(message);
    }

    private void ReinitializeCultureSubscribe(CultureInfo culture = null, CultureInfo uiCulture = null)
    {
        // The host settings are read only when both arguments are null; otherwise the given values
        // are used as they are.
        if (culture == null && uiCulture == null)
        {
            var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
            culture = hostTerminalSettings.Culture;
            uiCulture = hostTerminalSettings.UICulture;
        }

        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = uiCulture;
        // Setting the defaults as well as the current culture makes threads created later start
        // with the same culture.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
    }

    public void Dispose()
    {
        // Releases the culture subscription and the factory registration, then the container and
        // its singletons. The null checks cover a constructor that failed partway.
        _subscriptions?.Dispose();
        (_serviceProvider as IDisposable)?.Dispose();
    }
}
