/*
 * Boots the plugin inside the host. A type initializer and the constructor hook assembly
 * resolution so dependency libraries load from the plugin folder. The constructor then builds a
 * dependency-injection container, hands its logger to two static consumers and registers a
 * WebKassa cash register factory with the host. ConfigureServices declares what the container
 * holds, including a named HTTP client whose requests pass through the retry policy from
 * GetRetryPolicy. The host culture is applied at start and again on every culture-change
 * notification, and Dispose releases the subscriptions and then the container.
 */
namespace Brarovo.Front.Api.WebKassaKzPlugin
{
    using Microsoft.Extensions.DependencyInjection;
    using Polly;
    using Polly.Extensions.Http;
    using Properties;
    using Brarovo.Front.Api.Attributes;
    using Brarovo.Front.Api.Exceptions;
    using Helpers;
    using Services;
    using Services.CashRegister;
    using Services.Client;
    using Services.Background;
    using Services.Logging;
    using Services.Sql;
    using Services.Telemetry;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reactive.Disposables;
    using System.Reflection;
    using System.Threading.Tasks;

    [PluginLicenseModuleId(21109701)]
    [ExcludeFromCodeCoverage]
    public class EntryPoint : IFrontPlugin
    {
        /// <summary>
        /// Holds the culture-change subscription and the factory registration, so Dispose can
        /// release both together.
        /// </summary>
        private readonly CompositeDisposable _subscriptions;
        /// <summary>
        /// Built once in the constructor. Disposing it releases the disposable singletons it
        /// created.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly IPluginLogger _logger;
        private readonly WebKassaCashRegisterFactory _cashRegisterFactory;

        /// <summary>
        /// OnAssemblyResolve returns null for any name not in this list.
        /// </summary>
        private static readonly string[] AssemblyRedirectNames =
        {
            "Microsoft.Extensions.DependencyInjection",
            "Microsoft.Extensions.DependencyInjection.Abstractions",
            "Microsoft.Extensions.Logging.Abstractions",
            "System.Diagnostics.DiagnosticSource"
        };

        /// <summary>
        /// Runs once, before any EntryPoint instance is built, so the hook is active before the
        /// constructor uses the container libraries.
        /// </summary>
        static EntryPoint()
        {
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var requested = new AssemblyName(args.Name);
            if (requested.Name == null || !AssemblyRedirectNames.Contains(requested.Name))
            {
                return null;
            }

            // A request for any version of a listed library is answered with the copy already
            // loaded under the same simple name. Mismatched version references therefore bind to
            // one shared copy instead of failing.
            var alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == requested.Name);
            if (alreadyLoaded != null)
            {
                return alreadyLoaded;
            }

            // If no copy is loaded yet, the library is taken from the folder holding this plugin
            // assembly. If that file is absent, null leaves the request unresolved by this
            // handler.
            var filePath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                requested.Name + ".dll");

            return File.Exists(filePath) ? Assembly.LoadFrom(filePath) : null;
        }

        public EntryPoint()
        {
            try
            {
                // Called without arguments, so the cultures come from the host terminal settings
                // before anything else runs.
                ReinitializeCultureSubscribe();

                // Falls back to the AppDomain base directory when the assembly location yields no
                // directory.
                var pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                                ?? AppDomain.CurrentDomain.BaseDirectory;

                // Unlike the static handler, this one serves any assembly name, as a file of that
                // name in the plugin folder. It is added after the static handler.
                AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
                {
                    var name = new AssemblyName(args.Name).Name + ".dll";
                    var path = Path.Combine(pluginDir, name);
                    return File.Exists(path) ? Assembly.LoadFrom(path) : null;
                };

                // These are process-wide ServicePointManager settings: connections made through it
                // negotiate TLS 1.2 and send the Expect: 100-continue header.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // _logger is still null here, so LogInfo writes through PluginContext.Log.
                LogInfo("EntryPoint.ctor :: вызов конструктора");

                var services = new ServiceCollection();
                _subscriptions = new CompositeDisposable();

                ConfigureServices(services);
                _serviceProvider = services.BuildServiceProvider();
                _logger = _serviceProvider.GetRequiredService<IPluginLogger>();
                _cashRegisterFactory = new WebKassaCashRegisterFactory(_serviceProvider);

                // Both are static fields, so every user of those types shares the logger from this
                // container. They are set only after the container exists.
                JsonExtension.Logger = _logger;
                OfflineQueueBackgroundSender.Logger = _logger;

                // Each notification carries the new culture and UI culture, which are applied as
                // given.
                _subscriptions.Add(PluginContext.Notifications.CurrentCultureChanged
                    .Subscribe(x => ReinitializeCultureSubscribe(x.Item1, x.Item2)));

                // The registration's disposable goes into _subscriptions, so disposing the plugin
                // disposes the registration too.
                _subscriptions.Add(PluginContext.Operations.RegisterCashRegisterFactory(_cashRegisterFactory));
            }
            catch (LicenseRestrictionException ex)
            {
                // Only these two exceptions are caught. The plugin logs the message and asks the
                // host to shut it down with it. Fields not yet assigned stay null, which Dispose
                // handles with null checks. Any other exception leaves the constructor.
                LogWarn(ex.Message);
                PluginContext.Shutdown(ex.Message);
            }
            catch (PaymentSystemRegistrationException ex)
            {
                LogWarn(ex.Message);
                PluginContext.Shutdown(ex.Message);
            }
        }

        internal static void ConfigureServices(IServiceCollection services)
        {
            PluginContext.Log.Info("EntryPoint.ConfigureServices :: вызов метода");

            // A missing setting counts as "Info", and text that is not a LogLevel member name
            // (matched case-insensitively) also falls back to Info. For example, an empty string
            // fails the parse and gives Info.
            if (!Enum.TryParse(Settings.Default.LogLevel ?? "Info", ignoreCase: true, out LogLevel minLevel))
            {
                minLevel = LogLevel.Info;
            }

            services.AddSingleton<IPluginLogger>(_ => new PluginLogger(minLevel));
            services.AddSingleton<IPluginContext, PluginContextAdapter>();

            // Each client created under this name gets these defaults, plus the retry policy as a
            // message handler.
            services.AddHttpClient("WebKassaHttpClient", client =>
            {
                // The policy handler sits inside this client's pipeline, so the ten-minute timeout
                // covers the whole send, including retries and the waits between them.
                client.Timeout = TimeSpan.FromMinutes(10);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("braratroAgent");
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.BaseAddress = new Uri("https://devkkm.webkassa.kz");
            }).AddPolicyHandler(GetRetryPolicy());

            // Scoped: each scope builds its own WebKassaHttpClient from a fresh named client, the
            // singleton logger and telemetry service, and the scoped database context factory.
            services.AddScoped<WebKassaHttpClient>(sp => new WebKassaHttpClient(
                sp.GetService<IHttpClientFactory>().CreateClient("WebKassaHttpClient"),
                sp.GetService<IPluginLogger>(),
                sp.GetService<ITelemetryService>(),
                sp.GetService<IWebKassaDbContextFactory>()));

            services.AddScoped<IWebKassaDbContextFactory, WebKassaDbContextFactory>();

            // This unnamed HttpClient singleton is separate from the named WebKassa client. Every
            // request body it sends is gzip-compressed by GzipCompressingHandler.
            services.AddSingleton<HttpClient>(_ => new HttpClient(new GzipCompressingHandler(new HttpClientHandler())));
            services.AddSingleton<ITelemetryInfrastructureFactory, OtlpTelemetryInfrastructureFactory>();
            services.AddSingleton<TelemetryCollectorFactory>();
            services.AddTransient<ITelemetryCollector, TelemetryCollector>();
            services.AddSingleton<ITelemetryService, TelemetryService>();
        }

        /// <summary>
        /// Retries up to three more times, so up to four attempts in all. It acts on
        /// HttpRequestException, 5xx and 408 responses, and also on 429.
        /// </summary>
        private static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy() =>
            HttpPolicyExtensions
                .HandleTransientHttpError()
                .OrResult(msg => msg.StatusCode == HttpStatusCode.RequestTimeout ||
                         msg.StatusCode == (HttpStatusCode)429)
                .WaitAndRetryAsync(
                    retryCount: 3,
                    sleepDurationProvider: (retryAttempt, outcome, context) =>
                    {
                        // Exception outcomes have no Result, hence the null checks. A Retry-After
                        // delta is used as given, so "Retry-After: 5" waits 5 seconds. An absolute
                        // date is used only while it is still in the future.
                        var retryAfter = outcome.Result?.Headers?.RetryAfter;
                        if (retryAfter != null)
                        {
                            if (retryAfter.Delta.HasValue) return retryAfter.Delta.Value;
                            if (retryAfter.Date.HasValue)
                            {
                                var delta = retryAfter.Date.Value - DateTimeOffset.UtcNow;
                                if (delta > TimeSpan.Zero) return delta;
                            }
                        }
                        // Otherwise the wait grows with the attempt number: 1, then 2, then 3
                        // seconds.
                        return TimeSpan.FromSeconds(retryAttempt);
                    },
                    onRetryAsync: (outcome, timespan, retryCount, context) =>
                    {
                        // For a response the log shows the status code; for a thrown failure it
                        // shows the exception type name.
                        var status = outcome.Result?.StatusCode.ToString()
                                  ?? outcome.Exception?.GetType().Name
                                  ?? "Unknown";
                        PluginContext.Log.Warn($"HTTP: повторная попытка {retryCount} через {timespan.TotalSeconds} с (статус: {status})");
                        return Task.CompletedTask;
                    });

        /// <summary>
        /// Before the container is built, or when construction failed, _logger is null and messages
        /// go to the host log instead. LogWarn and LogError follow the same rule.
        /// </summary>
        private void LogInfo(string message)
        {
            if (_logger != null)
            {
                _logger.Info(message);
            }
            else
            {
                PluginContext.Log.Info(message);
            }
        }

        private void LogWarn(string message)
        {
            if (_logger != null)
            {
                _logger.Warn(message);
            }
            else
            {
                PluginContext.Log.Warn(message);
            }
        }

        private void LogError(string message, Exception ex = null)
        {
            if (_logger != null)
            {
                _logger.Error(message, ex);
            }
            else
            {
                // The host log receives the exception only when one was given.
                if (ex != null)
                    PluginContext.Log.Error(message, ex);
                else
                    PluginContext.Log.Error(message);
            }
        }

        private void ReinitializeCultureSubscribe(CultureInfo culture = null, CultureInfo uiCulture = null)
        {
            // When both arguments are null, the host terminal settings supply both cultures.
            // Otherwise the given values are used as they are.
            if (culture == null && uiCulture == null)
            {
                var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
                culture = hostTerminalSettings.Culture;
                uiCulture = hostTerminalSettings.UICulture;
            }

            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = uiCulture;
            // Setting the defaults too gives the same cultures to other threads that don't set
            // their own.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }

        public void Dispose()
        {
            // Subscriptions go first, ending culture updates and the factory registration before
            // the container's services are disposed.
            _subscriptions?.Dispose();
            (_serviceProvider as IDisposable)?.Dispose();
        }
    }
}
