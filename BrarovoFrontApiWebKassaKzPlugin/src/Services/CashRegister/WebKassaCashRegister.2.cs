/*
 * Drives a WebKassa cloud cash register for the front-office host. Start authenticates, finds the
 * cashbox by its serial number and, when the cashbox is online, opens a per-cashbox local database
 * that is shared with the HTTP client. Receipt tasks enter DoCheque, are classified into one of
 * four flows, sent through SendCheckOrThrow, recorded for prepayment bookkeeping and finished by
 * CompleteCheque, which stores fiscal data, builds the result and prints. Cheques, Z/X reports,
 * pay-ins and pay-outs, session opening and the background offline-queue sender all wait on one
 * semaphore, so only one of them talks to WebKassa for this cashbox at a time. Email and phone
 * chosen through the payment-screen button stay in fields until the next cheque consumes and
 * clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.WebKassaKzPlugin.Helpers;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Background;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Client;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;
using Brarovo.Front.Api.UI;
using Settings = Brarovo.Front.Api.WebKassaKzPlugin.Properties.Settings;
using DeviceSettingsV8 = Brarovo.Front.Api.Data.Device.Settings.DeviceSettings;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    /// Фискальный регистратор WebKassa для braratroFront.
    /// Подключение, смена, Z/X-отчёты, фискализация чеков через WebKassaHttpClient.
    /// </summary>
    internal sealed class WebKassaCashRegister : ICashRegister
    {
        /// <summary>
        /// Key under which this instance registers with and unregisters from the shared background
        /// sender.
        /// </summary>
        private readonly Guid _deviceId;
        /// <summary>
        /// DI scope that owns the services resolved in the constructor; Dispose releases it last.
        /// </summary>
        private readonly IServiceScope _scope;
        /// <summary>
        /// Configured by Start (base URL, language, cashbox, timeout, database context) before any
        /// fiscal call is made through it.
        /// </summary>
        private readonly WebKassaHttpClient _httpClient;
        private readonly IWebKassaDbContextFactory _dbContextFactory;
        private readonly IPluginLogger _logger;

        /// <summary>
        /// Stays Stopped until Start reaches the ReadyToWork branch. Only DoCheque checks it;
        /// reports, money operations and status queries run regardless.
        /// </summary>
        private Data.Device.State _state = Data.Device.State.Stopped;
        /// <summary>
        /// Replaced by Setup. Because _wkSettings wraps this field anew on every read, the next
        /// Start or DoOpenSession sees the new values.
        /// </summary>
        private CashRegisterSettings _cashRegisterSettings;
        /// <summary>
        /// Chosen in Start together with the base URL and reused by DoOpenSession when it refreshes
        /// the token.
        /// </summary>
        private string _apiKey = string.Empty;
        /// <summary>
        /// Set by WebKassaButton, copied into the next cheque and reset in DoCheque's finally, so a
        /// choice applies to one cheque only.
        /// </summary>
        private string _phoneNumber;
        private string _email;
        private CompositeDisposable _subscriptions = new CompositeDisposable();
        /// <summary>
        /// Null before Start and after a Start that found the cashbox offline. Most callers use ?.
        /// on it, so prepayment records, fiscal-cache lookups and the receipt-context cache are
        /// skipped in that case.
        /// </summary>
        private DbContext _dbContext;
        /// <summary>
        /// Binary semaphore that serializes every WebKassa call of this cashbox. It is not
        /// reentrant: a method that already holds it must not call another method that waits on it,
        /// or it blocks forever.
        /// </summary>
        private readonly SemaphoreSlim _cashboxSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Assigned only when the cashbox reports ReadyToWork, and then used as the key for the
        /// database, the receipt context, the status queries and the cashier-visible result.
        /// </summary>
        private string _cashBoxNo = string.Empty; // ЗНК кассы; вычитывается из настроек при старте

        /// <summary>
        /// Resolves the HTTP client, database factory and logger from the given scope;
        /// GetRequiredService throws if any of them is not registered. The settings are not checked
        /// here; Start validates them.
        /// </summary>
        public WebKassaCashRegister(Guid deviceId, CashRegisterSettings settings, IServiceScope scope)
        {
            _deviceId = deviceId;
            _cashRegisterSettings = settings;
            // A null scope is rejected before any service lookup is attempted.
            _scope = scope ?? throw new ArgumentNullException(nameof(scope));

            _httpClient = _scope.ServiceProvider.GetRequiredService<WebKassaHttpClient>();
            _dbContextFactory = _scope.ServiceProvider.GetRequiredService<IWebKassaDbContextFactory>();
            _logger = _scope.ServiceProvider.GetRequiredService<IPluginLogger>();
        }

        /// <summary>
        /// Builds a fresh wrapper on every access, so reads always reflect the latest settings
        /// passed to Setup.
        /// </summary>
        private WebKassaKzPluginCashRegisterSettings _wkSettings => new WebKassaKzPluginCashRegisterSettings(_cashRegisterSettings);

        public Guid DeviceId => _deviceId;

        public string DeviceName => _cashRegisterSettings.FriendlyName;

        /// <summary>
        /// Shown to the cashier by EnsureShiftIsNotExpiredForFiscalOperations when the open shift
        /// is older than 24 hours.
        /// </summary>
        private const string ShiftExpiredMessage =
            "Смена WebKassa длится более 24 часов. Закройте смену (Z-отчет) и откройте новую перед фискализацией.";

        /// <summary>
        /// Exact layout WebKassa uses for shift dates: two-digit day and month, four-digit year and
        /// 24-hour time with seconds. TryParseExact accepts nothing else.
        /// </summary>
        private const string WebKassaDateTimeFormat = "dd.MM.yyyy HH:mm:ss";

        /// <summary>
        /// Looked up from the host on every access. It supplies the friendly name for notifications
        /// and the register info for the report markup fallback.
        /// </summary>
        private ICashRegisterInfo _cashRegisterInfo
        {
            get
            {
                return PluginContext.Operations.GetCashRegisterInfoById(_deviceId);
            }
        }

        /// <summary>
        /// Returns a snapshot of the current state; Comment is just the state's enum name.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            var deviceInfo = new DeviceInfo
            {
                State = _state,
                Comment = _state.ToString(),
                Settings = _cashRegisterSettings
            };

            return deviceInfo;
        }

        /// <summary>
        /// Brings the register online. It picks the environment, validates credentials, authorizes,
        /// fetches the cashbox and starts only for ReadyToWork. Any exception, including the
        /// DeviceNotStartedException thrown by the status switch, lands in the catch, which resets
        /// the state to Stopped, logs the error, shows it to the operator and rethrows it as a new
        /// DeviceNotStartedException carrying only the message.
        /// </summary>
        public void Start()
        {
            try
            {
                _subscriptions?.Dispose();
                // Starting is visible through GetDeviceInfo while the network calls below are
                // running.
                _state = Data.Device.State.Starting;
                _logger.Info($"WebKassaCashRegister.Start :: начало | DeviceId={_deviceId}");

                // Read before validation so the empty check can run after the HTTP client has been
                // given its base URL and language.
                var cashBoxNo = _wkSettings.CashBoxUnitNo?.Value;
                string baseUrl = string.Empty;
                // A missing Host setting counts as true, so the test environment and the test key
                // from plugin settings are the default; only an explicit false selects production.
                if (_wkSettings.Host?.Value ?? true)
                {
                    baseUrl = "https://devkkm.webkassa.kz/api/v4/";
                    _apiKey = Settings.Default.TestApiKey;
                }
                else
                {
                    baseUrl = "https://api.webkassa.kz/api/v4/";
                    _apiKey = "YOUR_WEBKASSA_API_KEY";
                }

                var login = _wkSettings.Login?.Value ?? string.Empty;
                var password = _wkSettings.Password?.Value ?? string.Empty;
                // Takes the name of the language value flagged IsDefault; with no such value the
                // language is empty.
                var language = _wkSettings.Language?.Values?.FirstOrDefault(x => x.IsDefault)?.Name ?? string.Empty;

                // Base URL and language must be set before Authorization so the token request goes
                // to the chosen environment.
                _httpClient.SetBaseUrl(baseUrl);
                _httpClient.SetLanguage(language);

                // Checked in this order, so only the first missing value among login, password and
                // cashbox number is reported.
                if (string.IsNullOrEmpty(login)) throw new InvalidOperationException("Логин не задан.");
                if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Пароль не задан.");
                if (string.IsNullOrEmpty(cashBoxNo)) throw new InvalidOperationException("Не указан номер кассы (ЗНК).");

                // A failed authorization throws and ends up in the catch below, leaving the device
                // Stopped.
                _httpClient.Authorization(_apiKey, login, password);
                // The server list is filtered by the number and then matched exactly on
                // UniqueNumber. A null list or no exact match gives null.
                var cashboxList = _httpClient.GetCashboxes(cashBoxNo).List?.FirstOrDefault(x => x.UniqueNumber == cashBoxNo);

                if (cashboxList == null)
                    throw new InvalidOperationException($"Касса с ЗНК {cashBoxNo} не найдена в ответе WebKassa.");

                // Every status other than ReadyToWork stops the start with its own message, and an
                // unknown value throws ArgumentOutOfRangeException, which the catch also turns
                // into DeviceNotStartedException.
                switch (cashboxList.CurrentStatus)
                {
                    case EnumCashboxCurrentStatus.Created:
                        throw new DeviceNotStartedException($"Касса {cashBoxNo} зарегистрирована, но ещё не готова к работе.");
                    case EnumCashboxCurrentStatus.BlockedByOfd:
                        throw new DeviceNotStartedException($"Касса {cashBoxNo} заблокирована ОФД.");
                    case EnumCashboxCurrentStatus.DataIntegrityCompromised:
                        throw new DeviceNotStartedException($"Касса {cashBoxNo} — нарушена целостность данных.");
                    case EnumCashboxCurrentStatus.BlockedByTaxAuthority:
                        throw new DeviceNotStartedException($"Касса {cashBoxNo} заблокирована налоговым органом.");
                    case EnumCashboxCurrentStatus.Deregistered:
                        throw new DeviceNotStartedException($"Касса {cashBoxNo} снята с учёта.");
                    case EnumCashboxCurrentStatus.ReadyToWork:
                        // Stored only here, so the cashbox number is never set by a start that
                        // failed at an earlier step.
                        _cashBoxNo = cashBoxNo;
                        // The 15-second limit is applied only after the cashbox is known and
                        // applies to all later requests of this client.
                        const int requestTimeoutSeconds = 15;
                        _httpClient.SetCashbox(_cashBoxNo);
                        _httpClient.SetRequestTimeoutSeconds(requestTimeoutSeconds);
                        // Online cashboxes get a fresh database: the previous context is disposed,
                        // a new one is keyed by the cashbox number and handed to the HTTP client.
                        // Offline cashboxes get none, which disables every database-backed step
                        // elsewhere in this class.
                        if (!cashboxList.IsOffline)
                        {
                            _dbContext?.Dispose();
                            _dbContext = _dbContextFactory.Create(_cashBoxNo);
                            _httpClient.SetDbContext(_dbContext);
                            _logger.Info($"WebKassaCashRegister.Start :: база данных инициализирована | CashBoxNo={cashBoxNo}");
                            // Start does not hold the semaphore here; the helper takes it itself,
                            // so calling it from code that already holds it would block.
                            TryRefreshReceiptContextFromXReportBestEffort("Start");
                        }
                        else
                        {
                            // Clearing the client's context keeps it from using a database from an
                            // earlier online start that is still held in _dbContext.
                            _httpClient.SetDbContext(null);
                            _logger.Warn($"WebKassaCashRegister.Start :: касса в оффлайн-режиме, БД не инициализирована | CashBoxNo={cashBoxNo}");
                        }

                        // Set before registering with the background sender, so the device counts
                        // as started once the sender may call TrySendPendingRequestsOnly.
                        _state = Data.Device.State.Started;
                        OfflineQueueBackgroundSender.Instance.Register(_deviceId, TrySendPendingRequestsOnly);
                        _logger.Info($"WebKassaCashRegister.Start :: завершено | CashBoxNo={cashBoxNo} Offline={cashboxList.IsOffline}");
                        
                        // The message states whether the cashbox runs in autonomous or online
                        // mode, taken from the cashbox list entry.
                        PluginContext.Operations.AddNotificationMessage($"Касса {cashBoxNo} готова к работе.\nРежим работы: {(cashboxList.IsOffline ? "автономный" : "онлайн")}", _cashRegisterInfo.FriendlyName);
                        // Adds the electronic-receipt button to the payment screen, with
                        // WebKassaButton as its handler; the last argument is passed to the host
                        // unchanged.
                        PluginContext.Operations.AddButtonToPaymentScreen(
                            "WEBKASSA Электронный чек",
                            false,
                            true,
                            WebKassaButton,
                            "m16.691264,-0.5c-9.42237,0 -17.0549,7.60795 -17.0549,17c0,9.392 7.63253,17 17.0549,17c9.4224,0 17.0549,-7.608 17.0549,-17c0,-9.39205 -7.6325,-17 -17.0549,-17zm-3.5876,9.11697c0.1971,-0.73879 0.41,-1.43042 0.6545,-2.05132c0.4809,-1.24179 1.025,-2.17707 1.5769,-2.78225c0.5441,-0.59732 1.0014,-0.77808 1.3562,-0.77808c0.3548,0 0.8122,0.18076 1.3641,0.77808c0.5441,0.60518 1.0881,1.54046 1.5691,2.78225l0.0079,0c0.2365,0.6209 0.4573,1.31253 0.6465,2.05132c0.1577,0.58163 -0.2996,1.13963 -0.8988,1.13963l-5.3696,0c-0.6072,0 -1.0566,-0.558 -0.9068,-1.13963zm-8.50773,12.37863c-0.40213,0 -0.76483,-0.2515 -0.87522,-0.6366c-0.37059,-1.2261 -0.56771,-2.5229 -0.56771,-3.859c0,-1.3361 0.18924,-2.6093 0.55982,-3.859c0.11828,-0.3851 0.48098,-0.6366 0.88311,-0.6366l4.51801,0c0.57562,0 1.00922,0.4951 0.96192,1.061c-0.1025,1.1082 -0.1498,2.2557 -0.1498,3.4346c0,1.1789 0.0473,2.295 0.1498,3.4346c0.0552,0.5659 -0.3863,1.061 -0.95403,1.061l-4.5259,0zm5.87423,7.4901c-1.79777,-0.9353 -3.36685,-2.2557 -4.589,-3.8747c-0.44155,-0.5816 0,-1.3676 0.73329,-1.3676l3.13821,0c0.4573,0 0.8515,0.3223 0.9461,0.7702c0.2602,1.1711 0.5835,2.2557 0.9541,3.2224c0.2996,0.786 -0.4337,1.6348 -1.1827,1.2497zm1.1827,-22.72957c-0.3942,1.05316 -0.7175,2.12991 -0.9541,3.22237c-0.1025,0.448 -0.4888,0.7781 -0.9461,0.7781l-3.13821,0c-0.73329,0 -1.17484,-0.79382 -0.73329,-1.37542c1.22215,-1.61904 2.79123,-2.93943 4.589,-3.86685c0.749,-0.38511 1.4823,0.46371 1.1827,1.2418zm8.6339,18.61907c-0.1813,0.6916 -0.4021,1.3832 -0.6623,2.0592c-0.481,1.2417 -1.025,2.177 -1.5691,2.7743c-0.5519,0.6052 -1.0093,0.786 -1.3641,0.786c-0.3548,0 -0.8121,-0.1808 -1.3562,-0.786c-0.5519,-0.5973 -1.096,-1.5326 -1.5769,-2.7743c-0.2602,-0.676 -0.4731,-1.3676 -0.6624,-2.0592c-0.1498,-0.5816 0.2997,-1.1318 0.9068,-1.1318l5.3853,0c0.5993,0 1.0487,0.5502 0.8989,1.1318zm0.7333,-4.2048c-0.0473,0.4715 -0.4573,0.8252 -0.9304,0.8252l-6.7889,0c-0.4809,0 -0.8831,-0.3537 -0.9304,-0.8331c-0.1261,-1.2182 -0.1892,-2.4364 -0.1892,-3.6625c0,-1.2261 0.0631,-2.5072 0.1813,-3.6704c0.0552,-0.4715 0.4574,-0.8252 0.9383,-0.8252l6.781,0c0.481,0 0.891,0.3537 0.9383,0.8252c0.1183,1.1632 0.1814,2.3972 0.1814,3.6704c0,1.2732 -0.0631,2.5072 -0.1814,3.6704zm1.8924,-15.65607c1.7977,0.92742 3.3747,2.24781 4.5968,3.86685c0.4416,0.5816 -0.0079,1.37542 -0.7411,1.37542l-3.1382,0c-0.4573,0 -0.8437,-0.3301 -0.9383,-0.77024c-0.2681,-1.17892 -0.5835,-2.26352 -0.962,-3.23023c-0.2996,-0.77809 0.4337,-1.62691 1.1828,-1.2418zm4.5968,20.09667c-1.2221,1.619 -2.7991,2.9394 -4.5968,3.8747c-0.7491,0.3851 -1.4745,-0.4559 -1.1828,-1.2497c0.3943,-1.0453 0.7176,-2.122 0.962,-3.2224c0.0946,-0.4401 0.4888,-0.7702 0.9462,-0.7702l3.1303,0c0.7332,0 1.1827,0.786 0.7411,1.3676zm1.2774,-3.6154l-4.518,0c-0.5678,0 -1.0093,-0.4951 -0.962,-1.061c0.1025,-1.1082 0.1498,-2.2557 0.1498,-3.4346c0,-1.1789 -0.0473,-2.3264 -0.1498,-3.4346c-0.0473,-0.5659 0.3942,-1.061 0.962,-1.061l4.518,0c0.4021,0 0.7648,0.2515 0.8831,0.6366c0.3706,1.2497 0.5598,2.5465 0.5598,3.859c0,1.3125 -0.1892,2.6093 -0.5677,3.859c-0.1104,0.3851 -0.4731,0.6366 -0.8752,0.6366z"
                        );
                        break;
                    default:
                        // Statuses this switch does not know are rejected rather than treated as
                        // ready.
                        throw new ArgumentOutOfRangeException("CurrentStatus", $"Неизвестный статус кассы: {cashboxList.CurrentStatus}");
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves the device Stopped, so DoCheque refuses work until Start
                // succeeds.
                _state = Data.Device.State.Stopped;
                _logger.Error($"WebKassaCashRegister.Start :: ошибка | Message={ex.Message}", ex);
                PluginContext.Operations.AddErrorMessage(ex.Message, _cashRegisterInfo.FriendlyName);
                // Only the message is carried over; the original exception and its stack are kept
                // in the log written above.
                throw new DeviceNotStartedException(ex.Message);
            }
        }

        /// <summary>
        /// Payment-screen handler that asks how to send the electronic receipt. Index 0 asks for an
        /// email and keeps it only if IsValidEmail accepts it; index 1 opens a phone dialog and
        /// keeps the number only from a PhoneInputDialogResult. Any other index, such as a
        /// dismissed chooser, changes nothing. An invalid entry shows an error and leaves the
        /// previous value in place.
        /// </summary>
        private void WebKassaButton((IOrder, IOperationService, IViewManager, ValueTuple<Guid, string, bool, string> commonSettings) tuple)
        {
            // Item3 of the tuple is the view manager that shows the popups.
            int selectedValue = tuple.Item3.ShowChooserPopup(
                "Отправка электронного чека",
                new List<string> { "Электронная почта", "Телефон" },
                -1,
                ButtonWidth.Small
            );

            if (selectedValue == 0)
            {
                // The keyboard is prefilled with the previously entered email so the operator can
                // correct it.
                var email = tuple.Item3.ShowKeyboard("Введите адрес электронной почты", _email);
                if (email.IsValidEmail()) _email = email;
                else tuple.Item3.ShowErrorPopup("Не введен или неверный формат электронного адреса.", null);
            }

            else if (selectedValue == 1)
            {
                // A cancelled or non-phone dialog result falls to the error popup and keeps the
                // previous number.
                if (tuple.Item3.ShowExtendedInputDialog("Укажите номер телефона:", "номер", new ExtendedInputDialogSettings { EnablePhone = true, TabTitlePhone = "Номер телефона" }) is Data.View.PhoneInputDialogResult result)
                {
                    _phoneNumber = result.PhoneNumber;
                }
                else tuple.Item3.ShowErrorPopup("Неверный формат телефона.", null);
            }
        }

        /// <summary>
        /// Unregisters the background sender and marks the device Stopped. It does not wait for the
        /// semaphore, so a cheque already running finishes, and it keeps the database and HTTP
        /// client so Start can run again.
        /// </summary>
        public void Stop()
        {
            OfflineQueueBackgroundSender.Instance.Unregister(_deviceId);
            _subscriptions?.Dispose();
            _state = Data.Device.State.Stopped;
            _logger.Info($"WebKassaCashRegister.Stop :: устройство остановлено | DeviceId={_deviceId}");
        }

        /// <summary>Вызывается фоновым отправителем; досылает очередь под тем же семафором, что и чеки.</summary>
        internal void TrySendPendingRequestsOnly()
        {
            // Blocks the background thread until any running cheque or report finishes; the
            // finally releases the semaphore even when sending throws.
            _cashboxSemaphore.Wait();
            try
            {
                _httpClient.TrySendPendingRequests("BackgroundSender");
            }
            finally
            {
                _cashboxSemaphore.Release();
            }
        }

        /// <summary>
        /// A null value throws ArgumentNullException, and settings of another type make the cast
        /// throw InvalidCastException. The HTTP client is not reconfigured here; the new settings
        /// take effect at the next Start.
        /// </summary>
        public void Setup(DeviceSettingsV8 newSettings)
        {
            _cashRegisterSettings = (CashRegisterSettings)newSettings ?? throw new ArgumentNullException(nameof(newSettings));
            _logger.Info($"WebKassaCashRegister.Setup :: настройки обновлены | DeviceId={_deviceId}");
        }

        /// <summary>
        /// Removing the device disposes everything, so this instance cannot be used afterwards.
        /// </summary>
        public void RemoveDevice()
        {
            _logger.Info($"WebKassaCashRegister.RemoveDevice :: удаление устройства | DeviceId={_deviceId}");
            Dispose();
        }

        #region ФИСКАЛИЗАЦИЯ

        /// <summary>
        /// Fiscalizes one receipt task. It requires a started device, holds the semaphore for the
        /// whole flow, rejects an expired shift, attaches the pending email and phone, and routes
        /// the task to one of four flows by ChequeMapper.Classify. Whatever the outcome, the
        /// pending contact data is cleared afterwards.
        /// </summary>
        public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService)
        {
            _logger.Debug($"WebKassaCashRegister.DoCheque :: вызов метода | DeviceId={_deviceId} ChequeTaskId={chequeTask?.Id}.\n{chequeTask.ToJson()}");

            if (chequeTask == null) throw new ArgumentNullException(nameof(chequeTask));

            // Only Started passes; Starting and Stopped both throw, so cheques cannot run while
            // Start is still talking to the server.
            if (_state != Data.Device.State.Started)
                throw new DeviceException($"Устройство не запущено. Текущий статус: {_state}");

            _logger.Info($"WebKassaCashRegister.DoCheque :: начало | ChequeTaskId={chequeTask.Id} CashBoxNo={_cashBoxNo}");

            // Held through the shift check, any prepayment refunds, the final cheque and printing,
            // so the background sender cannot interleave its requests.
            _cashboxSemaphore.Wait();
            try
            {
                // Runs first so an over-long shift rejects the cheque before anything is sent.
                EnsureShiftIsNotExpiredForFiscalOperations();

                // Copied in before the flow runs. A failing cheque still clears the fields in
                // finally, so the operator must choose the contact again for a retry.
                chequeTask.OfdEmail = _email;

                chequeTask.OfdPhoneNumber = _phoneNumber;

                // The scenario decides both the WebKassa request flow and the local prepayment
                // bookkeeping that follows it.
                var scenario = ChequeMapper.Classify(chequeTask);
                _logger.Info($"WebKassaCashRegister.DoCheque :: сценарий | ChequeTaskId={chequeTask.Id} Scenario={scenario}");

                switch (scenario)
                {
                    case ChequeTaskScenario.PrepaymentPayment:
                        return DoPrepaymentPayment(chequeTask, context);
                    case ChequeTaskScenario.PrepaymentRefund:
                        return DoPrepaymentRefund(chequeTask, context);
                    case ChequeTaskScenario.FinalRefund:
                        return DoFinalRefund(chequeTask, context);
                    case ChequeTaskScenario.FinalPayment:
                        return DoFinalPayment(chequeTask, context);
                    default:
                        throw new ArgumentOutOfRangeException(nameof(scenario), scenario, "Неизвестный сценарий чека.");
                }
            }
            finally
            {
                _cashboxSemaphore.Release();
                // Runs after the release and sets both fields to empty, so contact data never
                // carries over to the next cheque.
                _email = _phoneNumber = string.Empty;
            }
        }

        /// <summary>
        /// Sends a prepayment and records it as a non-refund prepayment operation. That record is
        /// the source later used by prepayment refunds and by the final payment, which refunds it
        /// silently before the final cheque.
        /// </summary>
        private CashRegisterResult DoPrepaymentPayment(ChequeTask chequeTask, IOperationDataContext context)
        {
            _logger.Trace($"WebKassaCashRegister.DoPrepaymentPayment :: start | ChequeTaskId={chequeTask.Id}");
            var request = ChequeMapper.BuildRequest(
                chequeTask,
                _logger,
                _dbContext,
                flowType: FiscalOperationFlowType.PrepaymentPayment);

            var response = SendCheckOrThrow(request);
            // The state is resolved from the response, so a queued offline prepayment is stored as
            // Queued and later blocks the final payment until it is sent.
            SavePrepaymentOperation(chequeTask, request, response, FiscalOperationFlowType.PrepaymentPayment, isRefund: false);
            _logger.Trace($"WebKassaCashRegister.DoPrepaymentPayment :: saved | ExternalCheckNumber={request.ExternalCheckNumber} State={ResolveProcessState(request, response)}");
            return CompleteCheque(chequeTask, context, request, response, printReceipt: true);
        }

        /// <summary>
        /// Refunds a prepayment. The source record is looked up first, and that lookup throws when
        /// the ids are missing or no unrefunded source exists, so nothing is sent in those cases.
        /// The refund is recorded, and the source is marked refunded only when the refund counts as
        /// Sent; a queued refund leaves the source unrefunded.
        /// </summary>
        private CashRegisterResult DoPrepaymentRefund(ChequeTask chequeTask, IOperationDataContext context)
        {
            _logger.Trace($"WebKassaCashRegister.DoPrepaymentRefund :: start | ChequeTaskId={chequeTask.Id}");
            // ILR-8743: предоплата возвращается только если она была фискализирована этой WebKassa-кассой.
            var prepayment = FindUnrefundedPrepaymentForTask(chequeTask);
            // The request is built only after the source lookup has succeeded.
            var request = ChequeMapper.BuildRequest(
                chequeTask,
                _logger,
                _dbContext,
                flowType: FiscalOperationFlowType.PrepaymentRefund);

            var response = SendCheckOrThrow(request);
            // Resolved once and passed to SavePrepaymentOperation as an override, so the stored
            // state and the refund-marking decision cannot differ.
            var processState = ResolveProcessState(request, response);
            SavePrepaymentOperation(chequeTask, request, response, FiscalOperationFlowType.PrepaymentRefund, isRefund: true, processState);
            // The null check guards the case where no database is open.
            if (prepayment != null && processState == FiscalOperationProcessState.Sent)
            {
                _dbContext?.MarkPrepaymentRefunded(prepayment.Id, processState, response.ToJson());
                _logger.Trace($"WebKassaCashRegister.DoPrepaymentRefund :: source marked refunded | SourceId={prepayment.Id} PrepaymentId={prepayment.PrepaymentId}");
            }
            return CompleteCheque(chequeTask, context, request, response, printReceipt: true);
        }

        /// <summary>
        /// Closes an order that had prepayments. It adds the sums of prepayments already
        /// auto-refunded by an earlier attempt, then silently refunds each remaining one and adds
        /// its sums, and finally sends the final cheque with those amounts as extra cash and card
        /// payments. Example: remaining cash 1000 and card 500, plus an earlier auto-refund of cash
        /// 200, give adjustments of cash 1200 and card 500. No prepayment record is saved for the
        /// final cheque itself.
        /// </summary>
        private CashRegisterResult DoFinalPayment(ChequeTask chequeTask, IOperationDataContext context)
        {
            _logger.Trace($"WebKassaCashRegister.DoFinalPayment :: start | ChequeTaskId={chequeTask.Id}");
            var orderId = ChequeMapper.GetOrderId(chequeTask);
            // Guid.Empty is treated like a missing order id.
            if (!orderId.HasValue || orderId.Value == Guid.Empty)
                throw new DeviceException("Для финальной оплаты с предоплатами требуется OrderId.");

            // Without a database both lists are empty, so the final cheque goes out with zero
            // adjustments.
            var prepayments = _dbContext?.GetUnrefundedPrepayments(orderId.Value) ?? Array.Empty<PrepaymentFiscalOperation>();
            _logger.Trace($"WebKassaCashRegister.DoFinalPayment :: unrefunded prepayments loaded | OrderId={orderId} Count={prepayments.Length}");
            // Суммы возвращённых предоплат добавляются в итоговый чек WebKassa как наличные/карта.
            // Prepayments an earlier attempt of this final payment already refunded count too.
            decimal additionalCash = 0;
            // Each running total starts at zero and grows by the cash and card sums of every
            // refunded prepayment of this order.
            decimal additionalCard = 0;
            // Prepayments refunded by an interrupted earlier attempt are counted here, because
            // they are no longer in the unrefunded list loaded above.
            foreach (var refunded in _dbContext?.GetAutoRefundedPrepaymentsForFinalPayment(orderId.Value) ?? Array.Empty<PrepaymentFiscalOperation>())
            {
                additionalCash += refunded.CashSum;
                additionalCard += refunded.CardSum;
            }
            // The loop stops at the first prepayment that cannot be refunded now. Refunds already
            // completed stay marked, and a retry picks them up through the auto-refunded list.
            foreach (var prepayment in prepayments)
            {
                _logger.Trace($"WebKassaCashRegister.DoFinalPayment :: prepayment refund step | Id={prepayment.Id} PrepaymentId={prepayment.PrepaymentId} State={prepayment.ProcessState}");
                // Сначала гасим предоплату операцией возврата. После ответа суммируем её в
                // payment adjustments финального чека, чтобы фискальная сумма сошлась с braratro.
                if (prepayment.ProcessState != FiscalOperationProcessState.Sent)
                    throw new DeviceException($"Предоплата {prepayment.PrepaymentId} еще не имеет финального ответа WebKassa. Финальная оплата временно недоступна.");

                // Business errors come back as the raw InvalidOperationException after a
                // FailedBusiness record is written; other errors propagate unwrapped. Either one
                // aborts the final payment.
                var refundResponse = SendPrepaymentRefundBeforeFinalPayment(prepayment);
                // The refund request is rebuilt only to compare its external check number with the
                // response. The rebuild reads the fiscal cache again and can itself throw
                // DeviceException.
                var refundState = ResolveProcessState(BuildPrepaymentRefundRequest(prepayment), refundResponse);
                if (refundState != FiscalOperationProcessState.Sent)
                    throw new DeviceException($"Возврат предоплаты {prepayment.PrepaymentId} поставлен в очередь. Финальная оплата будет доступна после досылки возврата.");

                // Called without ?. because this list comes from the database, so it can only be
                // non-empty when _dbContext exists.
                _dbContext.MarkPrepaymentRefunded(prepayment.Id, refundState, refundResponse.ToJson());
                _logger.Trace($"WebKassaCashRegister.DoFinalPayment :: prepayment refund completed | Id={prepayment.Id} PrepaymentId={prepayment.PrepaymentId} State={refundState}");
                // Sums are added only after the refund is confirmed Sent and marked.
                additionalCash += prepayment.CashSum;
                additionalCard += prepayment.CardSum;
            }

            _logger.Trace($"WebKassaCashRegister.DoFinalPayment :: payment adjustments ready | OrderId={orderId} Cash={additionalCash} Card={additionalCard}");
            // The adjustments let the fiscal total match the host's order total once the
            // prepayments have been returned as separate refunds.
            var request = ChequeMapper.BuildRequest(
                chequeTask,
                _logger,
                _dbContext,
                new ChequePaymentAdjustments
                {
                    AdditionalCashSum = additionalCash,
                    AdditionalCardSum = additionalCard
                },
                flowType: FiscalOperationFlowType.FinalPayment);

            // Final cheques are not recorded as prepayment operations; only the shared completion
            // step runs.
            var response = SendCheckOrThrow(request);
            return CompleteCheque(chequeTask, context, request, response, printReceipt: true);
        }

        /// <summary>
        /// Sends a final refund straight away. The helper called first only logs; prepayment
        /// records are neither read nor changed on this path.
        /// </summary>
        private CashRegisterResult DoFinalRefund(ChequeTask chequeTask, IOperationDataContext context)
        {
            _logger.Trace($"WebKassaCashRegister.DoFinalRefund :: start | ChequeTaskId={chequeTask.Id}");
            MarkAlreadyRefundedPrepaymentsAsDummy(chequeTask);
            var request = ChequeMapper.BuildRequest(
                chequeTask,
                _logger,
                _dbContext,
                flowType: FiscalOperationFlowType.FinalRefund);

            var response = SendCheckOrThrow(request);
            return CompleteCheque(chequeTask, context, request, response, printReceipt: true);
        }

        /// <summary>
        /// Типизированная отправка чека. Сетевые сбои выбрасываются, чтобы braratro пометил задачу
        /// как ошибочную и предложил пользователю повторить.
        /// </summary>
        private CheckResponse SendCheckOrThrow(CheckRequest request)
        {
            // InvalidOperationException counts as a WebKassa business error and keeps its message
            // unchanged; any other exception counts as a connection failure and gets a prefix.
            // Both leave as DeviceException, and both log under the DoCheque tag.
            try
            {
                _logger.Trace($"WebKassaCashRegister.SendCheckOrThrow :: send | ExternalCheckNumber={request.ExternalCheckNumber} FlowType={request.FlowType} SuppressPrint={request.SuppressPrint}");
                var response = _httpClient.SendCheck(request);
                // The log line tolerates a null response: ResolveProcessState returns Sent for it
                // and the check number prints empty.
                _logger.Trace($"WebKassaCashRegister.SendCheckOrThrow :: response | ExternalCheckNumber={request.ExternalCheckNumber} State={ResolveProcessState(request, response)} CheckNumber={response?.CheckNumber}");
                return response;
            }
            catch (InvalidOperationException ex)
            {
                // Logged as a warning only, because the server answered and the message is meant
                // for the cashier.
                _logger.Warn("WebKassaCashRegister.DoCheque :: ошибка WebKassa | Message=" + ex.Message);
                throw new DeviceException(ex.Message);
            }
            catch (Exception ex)
            {
                // Logged with the exception so the transport details survive the rewrap below.
                _logger.Error("WebKassaCashRegister.DoCheque :: ошибка связи | Message=" + ex.Message, ex);
                throw new DeviceException("Нет связи с WebKassa: " + ex.Message);
            }
        }

        /// <summary>
        /// Общий хвост для любого фискального сценария: запись фискальных данных в контекст
        /// операции braratroFront, сборка ответа и печать чека.
        /// </summary>
        private CashRegisterResult CompleteCheque(ChequeTask chequeTask, IOperationDataContext context, CheckRequest request, CheckResponse response, bool printReceipt)
        {
            // Without an operation context the fiscal data is not stored, but the result and the
            // printout are still produced.
            if (context != null)
                SaveFiscalDataToContext(context, response);

            // Offline mode comes from the cashbox flag of the response; it controls the log
            // wording and the link text of the result.
            var isOffline = response.CashboxOfflineMode;
            // Number shown to braratro: the fiscal check number, else the trade operation number, else
            // the literal OFFLINE. BuildCashRegisterResult turns OFFLINE into no document number.
            var documentNumber = response.CheckNumber ?? response.TradeOperationNumber?.ToString() ?? "OFFLINE";

            if (isOffline)
                _logger.Info($"WebKassaCashRegister.DoCheque :: оффлайн-режим | StartOfflineMode={response.StartOfflineMode} DocumentNumber={documentNumber}");
            else
                _logger.Info($"WebKassaCashRegister.DoCheque :: завершено | CheckNumber={response.CheckNumber} TradeOpNumber={response.TradeOperationNumber} Offline=false");

            // Example: CheckNumber null and TradeOperationNumber 57 give "57", which becomes
            // document number 57; "OFFLINE" or any non-numeric check number gives no document
            // number.
            var result = BuildCashRegisterResult(chequeTask, response, documentNumber, _cashBoxNo, isOffline);

            // All four flows pass printReceipt true, so SuppressPrint alone decides here; the
            // silent auto-refunds never come through this method.
            if (printReceipt && !request.SuppressPrint)
            {
                PrintTicketFormat(response, request, chequeTask);
                return result;
            }

            _logger.Trace($"WebKassaCashRegister.CompleteCheque :: print skipped | ExternalCheckNumber={request.ExternalCheckNumber} PrintReceipt={printReceipt} SuppressPrint={request.SuppressPrint}");

            return result;
        }

        /// <summary>Обновляет кэш реквизитов печати из X-отчёта; ошибки только логируются.</summary>
        private void TryRefreshReceiptContextFromXReportBestEffort(string reason)
        {
            // Returns immediately when no database context exists, which is always the case after
            // an offline start.
            if (_dbContext == null)
                return;
            try
            {
                // Wait sits inside the outer try, so an error from waiting is swallowed too; every
                // failure here is logged at Debug level only.
                _cashboxSemaphore.Wait();
                try
                {
                    var xz = _httpClient.GetXReport();
                    // The X report is passed to the client, which merges it into the cached print
                    // details used by the offline slip builder.
                    _httpClient.TryMergeReceiptContextFromXReport(xz);
                }
                finally
                {
                    _cashboxSemaphore.Release();
                }
            }
            catch (Exception ex)
            {
                _logger.Debug($"WebKassaCashRegister.TryRefreshReceiptContextFromXReportBestEffort ({reason}) :: {ex.Message}");
            }
        }

        /// <summary>
        /// Chooses the printed lines in order: the ones in the response, then for an online
        /// response with an external number the server's print format, then an offline slip built
        /// from cached receipt details. The chosen lines are rendered by Order into printer markup.
        /// Types other than 0 to 3 are dropped, and with no receipt printer nothing is printed and
        /// nothing is logged.
        /// </summary>
        private void PrintTicketFormat(CheckResponse response, CheckRequest request, ChequeTask chequeTask)
        {
            var externalCheckNumber = request?.ExternalCheckNumber;
            var lines = response?.TicketPrintFormat;
            // Either offline flag counts: the cashbox one or the response one.
            var isOfflineResponse = response?.CashboxOfflineMode == true || response?.OfflineMode == true;

            if (lines == null || !lines.Any())
            {
                // The server is asked for the print format only when it can know the check, that
                // is when the response is online and an external number exists.
                if (!isOfflineResponse && !string.IsNullOrWhiteSpace(externalCheckNumber))
                {
                    _logger.Trace($"WebKassaCashRegister.PrintTicketFormat :: TicketPrintFormat пуст, запрос PrintFormat | ExternalCheckNumber={externalCheckNumber}");
                    try
                    {
                        var ticket = _httpClient.GetTicketPrintFormat(externalCheckNumber);
                        // Server lines are mapped to the response item type so both sources share
                        // the rendering loop below.
                        lines = ticket?.Lines?.Select(l => new CheckResponseTicketPrintFormatItem
                        {
                            Order = l.Order,
                            Type = l.Type,
                            Value = l.Value,
                            Style = l.Style
                        }).ToList();
                    }
                    catch (InvalidOperationException ex)
                    {
                        // Both failure kinds only log and fall through to the offline slip, so a
                        // print-format error never fails an already fiscalized cheque.
                        _logger.Warn("WebKassaCashRegister.PrintTicketFormat :: PrintFormat не удался (бизнес-ошибка), пробуем оффлайн-слип | " + ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("WebKassaCashRegister.PrintTicketFormat :: PrintFormat не удался (связь/прочее), пробуем оффлайн-слип | " + ex.Message);
                    }
                }
                else if (isOfflineResponse && string.IsNullOrWhiteSpace(externalCheckNumber))
                {
                    // Only a warning: the offline slip is still built, without the external
                    // number.
                    _logger.Warn("WebKassaCashRegister.PrintTicketFormat :: оффлайн-слип без ExternalCheckNumber.");
                }

                if (lines == null || !lines.Any())
                {
                    // Without a database an empty receipt context is used, and the builder reports
                    // through partial that the slip lacks cached details.
                    var context = _dbContext?.GetReceiptContextData(_cashBoxNo) ?? new ReceiptContextData();
                    lines = OfflineReceiptLineBuilder.Build(context, request, response, chequeTask, _cashBoxNo, _logger, out var partial);
                    if (partial)
                        _logger.Warn("WebKassaCashRegister.PrintTicketFormat :: неполный кэш реквизитов, слип частичный.");
                }
            }

            // Reached when every source gave nothing; the cheque stays fiscalized and only
            // printing is skipped.
            if (lines == null || !lines.Any())
            {
                _logger.Warn("WebKassaCashRegister.PrintTicketFormat :: нет данных для печати.");
                return;
            }

            var document = new XElement("doc");
            _logger.Trace("WebKassaCashRegister.DoCheque :: Подготовка к печати ...");

            // Sorted by Order because the response and server lists are not assumed to arrive in
            // print order.
            foreach (var item in lines.OrderBy(x => x.Order))
            {
                switch (item.Type)
                {
                    case 0: // Текст
                        // Style 1 maps to the f1 font element; every other style prints in f0.
                        if (item.Style == 1)
                            document.Add(new XElement("f1", item.Value));
                        else
                            document.Add(new XElement("f0", item.Value));
                        break;

                    case 2: // QR
                        // QR codes are centered at normal size with medium error correction; the
                        // value is the encoded text.
                        document.Add(new XElement("center",
                            new XElement("qrcode",
                                new XAttribute("size", "normal"),
                                new XAttribute("correction", "medium"),
                                item.Value)));
                        break;

                    case 1: // Картинка
                    case 3: // PDF417
                        // Image and PDF417 items both go to an image element with their value as
                        // content.
                        document.Add(new XElement("image", item.Value));
                        break;
                }
            }

            // With no receipt printer the cheque stays fiscalized and no error is raised.
            var queueRef = PluginContext.Operations.TryGetReceiptChequePrinter(false);
            if (queueRef != null)
            {
                _logger.Trace("WebKassaCashRegister.DoCheque :: Идет печать ...");
                PluginContext.Operations.Print(queueRef, new Document { Markup = document }, true);
                _logger.Trace("WebKassaCashRegister.DoCheque :: Печать выполнена.");
            }
        }

        /// <summary>
        /// Finds the local record of the prepayment that a refund task targets. Both OrderId and
        /// PrepaymentId must be present and non-empty; a missing database or no unrefunded match
        /// throws, so prepayment refunds always fail after an offline start.
        /// </summary>
        private PrepaymentFiscalOperation FindUnrefundedPrepaymentForTask(ChequeTask chequeTask)
        {
            var orderId = ChequeMapper.GetOrderId(chequeTask);
            var prepaymentId = ChequeMapper.GetPrepaymentId(chequeTask);
            // Для возврата предоплаты нужен источник в БД. OrderId+PrepaymentId однозначно
            // связывают возвратный чек с ранее успешной фискальной операцией той же кассы.
            if (!orderId.HasValue || orderId.Value == Guid.Empty || !prepaymentId.HasValue || prepaymentId.Value == Guid.Empty)
                throw new DeviceException("Для возврата предоплаты требуется OrderId и PrepaymentId.");

            // Logs both ids before the lookup, so a failed search can be traced.
            _logger.Trace($"WebKassaCashRegister.FindUnrefundedPrepaymentForTask :: search | OrderId={orderId} PrepaymentId={prepaymentId}");
            // Returns null both when no unrefunded prepayment matches and when no database is
            // open.
            var source = _dbContext?.GetUnrefundedPrepayment(orderId.Value, prepaymentId.Value);
            if (source == null)
                throw new DeviceException($"Для возврата предоплаты не найдена невозвращенная предоплата. OrderId={orderId} PrepaymentId={prepaymentId}");
            _logger.Trace($"WebKassaCashRegister.FindUnrefundedPrepaymentForTask :: found | Id={source.Id} State={source.ProcessState} ExternalCheckNumber={source.ExternalCheckNumber}");

            return source;
        }

        /// <summary>
        /// Sends the silent refund of one prepayment before the final payment. Building the request
        /// can throw DeviceException before anything is sent. A business error is recorded as
        /// FailedBusiness and rethrown; other exceptions propagate with no record. A success is
        /// recorded through the source overload as a prepayment refund.
        /// </summary>
        private CheckResponse SendPrepaymentRefundBeforeFinalPayment(PrepaymentFiscalOperation prepayment)
        {
            // Возврат предоплат выполняется без печати: ILR-8679 требует печатать только один
            // фискальный чек сценария от braratro, а служебные refund-чеки WebKassa скрываем.
            var refundRequest = BuildPrepaymentRefundRequest(prepayment);
            // Declared outside the try so that only the send itself sits inside the business-error
            // handler.
            CheckResponse response;
            try
            {
                _logger.Trace($"WebKassaCashRegister.SendPrepaymentRefundBeforeFinalPayment :: send silent refund | SourceId={prepayment.Id} PrepaymentId={prepayment.PrepaymentId} ExternalCheckNumber={refundRequest.ExternalCheckNumber}");
                // Sent straight through the client rather than SendCheckOrThrow, so errors are not
                // rewrapped as DeviceException.
                response = _httpClient.SendCheck(refundRequest);
                _logger.Trace($"WebKassaCashRegister.SendPrepaymentRefundBeforeFinalPayment :: response | SourceId={prepayment.Id} State={ResolveProcessState(refundRequest, response)}");
            }
            catch (InvalidOperationException ex)
            {
                // The failure record copies the source ids and sums, stores the request without
                // its token and uses the error message as the response text.
                _dbContext?.UpsertPrepaymentFiscalOperation(new PrepaymentFiscalOperation
                {
                    // Неуспешная попытка тоже сохраняется: оператор видит провал, а источник
                    // предоплаты не помечается как возвращённый.
                    ExternalCheckNumber = refundRequest.ExternalCheckNumber,
                    OrderId = prepayment.OrderId,
                    ChequeId = prepayment.ChequeId,
                    PrepaymentId = prepayment.PrepaymentId,
                    CashSum = prepayment.CashSum,
                    CardSum = prepayment.CardSum,
                    ResultSum = prepayment.ResultSum,
                    FlowType = FiscalOperationFlowType.PrepaymentRefund,
                    ProcessState = FiscalOperationProcessState.FailedBusiness,
                    IsRefund = true,
                    RequestBodyJson = GetRequestJsonWithoutToken(refundRequest),
                    ResponseJson = ex.Message
                });
                _logger.Trace($"WebKassaCashRegister.SendPrepaymentRefundBeforeFinalPayment :: failed business | SourceId={prepayment.Id} Message={ex.Message}");
                // Rethrows the same exception object, which keeps its stack trace for the caller.
                throw;
            }

            // A successful refund is stored under its own external number with the source's ids;
            // marking the source refunded is left to the caller.
            SavePrepaymentOperation(prepayment, refundRequest, response, FiscalOperationFlowType.PrepaymentRefund, isRefund: true);
            return response;
        }

        /// <summary>
        /// Rebuilds the original prepayment request from its stored JSON and turns it into a silent
        /// return. Example: external number ABC becomes ABC-auto-refund. The suffix is fixed, so
        /// every attempt for one prepayment reuses the same external number. The stored JSON was
        /// saved without the token.
        /// </summary>
        private CheckRequest BuildPrepaymentRefundRequest(PrepaymentFiscalOperation prepayment)
        {
            if (string.IsNullOrWhiteSpace(prepayment.RequestBodyJson))
                throw new DeviceException($"Нет исходного запроса предоплаты для возврата. PrepaymentId={prepayment.PrepaymentId}");

            // Deserialization that yields null is reported as its own error, apart from missing
            // JSON.
            var request = prepayment.RequestBodyJson.FromJson<CheckRequest>();
            if (request == null)
                throw new DeviceException($"Не удалось восстановить исходный запрос предоплаты. PrepaymentId={prepayment.PrepaymentId}");

            // The operation type is switched to SaleReturn; the other fields of the original
            // request are kept.
            request.OperationType = EnumCheckOperationType.SaleReturn;
            request.ExternalCheckNumber = prepayment.ExternalCheckNumber + "-auto-refund";
            // В офлайне WebKassa часто не возвращает результат первой продажи сразу.
            // Основание берем из кэша ответа, иначе сервер отвечает "тег Основание возврата не задан".
            request.ReturnBasisDetails = BuildReturnBasisDetailsFromFiscalCache(prepayment);
            // Ids and flow fields are reset from the source so the refund is recorded against the
            // same order, cheque and prepayment.
            request.OrderId = prepayment.OrderId;
            request.ChequeId = prepayment.ChequeId;
            request.PrepaymentId = prepayment.PrepaymentId;
            request.Refund = true;
            request.FlowType = FiscalOperationFlowType.PrepaymentRefund;
            request.ProcessState = FiscalOperationProcessState.New;
            // Keeps CompleteCheque from printing the refund, in case the request ever reaches it.
            request.SuppressPrint = true;
            _logger.Trace($"WebKassaCashRegister.BuildPrepaymentRefundRequest :: built | SourceId={prepayment.Id} PrepaymentId={prepayment.PrepaymentId} ExternalCheckNumber={request.ExternalCheckNumber}");
            return request;
        }

        /// <summary>
        /// Builds the return basis from the newest fiscal-cache row (by UpdatedDateTime) of the
        /// prepayment's external number. The row must exist and be final, and a missing database
        /// counts as no row. Total is read from Data.Total, then root Total, then the stored
        /// ResultSum; the registration number from Data.Cashbox, root Cashbox, the row's cashbox
        /// number, then the current cashbox.
        /// </summary>
        private CheckRequestReturnBasisDetails BuildReturnBasisDetailsFromFiscalCache(PrepaymentFiscalOperation prepayment)
        {
            var cached = _dbContext?.FiscalResultCacheTable
                .Where(x => x.ExternalCheckNumber == prepayment.ExternalCheckNumber)
                .OrderByDescending(x => x.UpdatedDateTime)
                .FirstOrDefault();
            // A row that is not final means the sale result is still pending, so no refund basis
            // can be given yet.
            if (cached == null || !cached.IsFinal)
                throw new DeviceException($"Предоплата {prepayment.PrepaymentId} еще не имеет финального ответа WebKassa для возврата.");

            // WebKassa может присылать поле Total либо внутри Data, либо в корне ответа.
            var total = TryReadDecimalFromResponseJson(cached.ResponseJson, "Data", "Total")
                        ?? TryReadDecimalFromResponseJson(cached.ResponseJson, "Total")
                        ?? prepayment.ResultSum;
            // Example: a response without any Cashbox object falls back to the number cached in
            // the row, and failing that to the current cashbox.
            var registrationNumber = TryReadStringFromResponseJson(cached.ResponseJson, "Data", "Cashbox", "RegistrationNumber")
                                     ?? TryReadStringFromResponseJson(cached.ResponseJson, "Cashbox", "RegistrationNumber")
                                     ?? cached.CashboxUniqueNumber
                                     ?? _cashBoxNo;

            // Date, check number and registration number are all required; the total always
            // resolves through its fallbacks.
            if (string.IsNullOrWhiteSpace(cached.DateTime) || string.IsNullOrWhiteSpace(cached.CheckNumber) || string.IsNullOrWhiteSpace(registrationNumber))
                throw new DeviceException($"Основание возврата предоплаты найдено, но данные неполные. PrepaymentId={prepayment.PrepaymentId}");

            // The basis is flagged offline when the cached sale was made offline.
            return new CheckRequestReturnBasisDetails
            {
                DateTime = cached.DateTime,
                Total = total,
                CheckNumber = cached.CheckNumber,
                RegistrationNumber = registrationNumber,
                IsOffline = cached.OfflineMode
            };
        }

        /// <summary>
        /// Фиксирует фискальную операцию предоплаты/возврата в БД по данным задачи чека.
        /// </summary>
        private void SavePrepaymentOperation(
            ChequeTask chequeTask,
            CheckRequest request,
            CheckResponse response,
            FiscalOperationFlowType flowType,
            bool isRefund,
            FiscalOperationProcessState? stateOverride = null)
        {
            // Builds a source record from the cheque task's ids and result sum. The overload it
            // calls takes only ids and ResultSum from the source and computes the cash and card
            // sums again from the request.
            SavePrepaymentOperation(new PrepaymentFiscalOperation
            {
                ExternalCheckNumber = request.ExternalCheckNumber,
                OrderId = ChequeMapper.GetOrderId(chequeTask),
                ChequeId = ChequeMapper.GetChequeId(chequeTask),
                PrepaymentId = ChequeMapper.GetPrepaymentId(chequeTask),
                CashSum = SumPayment(request, EnumPaymentType.Cash),
                CardSum = SumPayment(request, EnumPaymentType.Card),
                ResultSum = ChequeMapper.GetResultSum(chequeTask)
            }, request, response, flowType, isRefund, stateOverride);
        }

        /// <summary>
        /// Фиксирует операцию по источнику предоплаты. Если сумма источника нулевая,
        /// итог берётся из оплат запроса.
        /// </summary>
        private void SavePrepaymentOperation(
            PrepaymentFiscalOperation source,
            CheckRequest request,
            CheckResponse response,
            FiscalOperationFlowType flowType,
            bool isRefund,
            FiscalOperationProcessState? stateOverride = null)
        {
            // Without a database nothing is recorded, and a null source is ignored the same way.
            if (_dbContext == null || source == null)
                return;

            // An explicit state from the caller wins; otherwise the state is derived from the
            // request and response.
            var processState = stateOverride ?? ResolveProcessState(request, response);
            _logger.Trace($"WebKassaCashRegister.SavePrepaymentOperation :: upsert | ExternalCheckNumber={request.ExternalCheckNumber} FlowType={flowType} State={processState} PrepaymentId={source.PrepaymentId}");
            // Example: a source ResultSum of 0 with request payments of cash 700 and card 300
            // stores ResultSum 1000; a non-zero source value is kept as is.
            _dbContext.UpsertPrepaymentFiscalOperation(new PrepaymentFiscalOperation
            {
                ExternalCheckNumber = request.ExternalCheckNumber,
                OrderId = source.OrderId,
                ChequeId = source.ChequeId,
                PrepaymentId = source.PrepaymentId,
                CashSum = SumPayment(request, EnumPaymentType.Cash),
                CardSum = SumPayment(request, EnumPaymentType.Card),
                ResultSum = source.ResultSum == 0
                    ? SumPayment(request, EnumPaymentType.Cash) + SumPayment(request, EnumPaymentType.Card)
                    : source.ResultSum,
                FlowType = flowType,
                ProcessState = processState,
                IsRefund = isRefund,
                RequestBodyJson = GetRequestJsonWithoutToken(request),
                ResponseJson = response?.ToJson()
            });
        }

        /// <summary>
        /// Логирует, что предоплаты заказа уже возвращены отдельными операциями и в повторный
        /// возврат не отправляются.
        /// </summary>
        private void MarkAlreadyRefundedPrepaymentsAsDummy(ChequeTask chequeTask)
        {
            // Writes nothing: with an order id and an open database it only logs that prepayments
            // were refunded separately, and otherwise it returns silently.
            var orderId = ChequeMapper.GetOrderId(chequeTask);
            if (!orderId.HasValue || _dbContext == null)
                return;

            _logger.Debug($"WebKassaCashRegister.DoFinalRefund :: предоплаты по OrderId={orderId} уже возвращены отдельными операциями и в повторный возврат не отправляются.");
            _logger.Trace($"WebKassaCashRegister.DoFinalRefund :: dummy prepayment refund branch | OrderId={orderId}");
        }

        /// <summary>
        /// Returns Queued only when the cashbox is offline, the check number equals the request's
        /// external number case-insensitively, and the ticket URL or print URL contains the
        /// substring "очеред". Every other case, including a null response, counts as Sent.
        /// Example: an offline echo of the external number without that substring still counts as
        /// Sent.
        /// </summary>
        private static FiscalOperationProcessState ResolveProcessState(CheckRequest request, CheckResponse response)
        {
            if (response?.CashboxOfflineMode == true && string.Equals(response.CheckNumber, request.ExternalCheckNumber, StringComparison.OrdinalIgnoreCase))
                if ((response.TicketUrl?.IndexOf("очеред", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0 ||
                    (response.TicketPrintUrl?.IndexOf("очеред", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0)
                    return FiscalOperationProcessState.Queued;

            return FiscalOperationProcessState.Sent;
        }

        /// <summary>
        /// Compares payment types as strings: the enum is converted to its integer in invariant
        /// culture, so a value of 1 matches PaymentType "1". A null request or payment list gives
        /// 0.
        /// </summary>
        private static decimal SumPayment(CheckRequest request, EnumPaymentType paymentType)
        {
            var type = ((int)paymentType).ToString(CultureInfo.InvariantCulture);
            return request?.Payments?.Where(x => x.PaymentType == type).Sum(x => x.Sum) ?? 0;
        }

        /// <summary>
        /// Serializes the request with its token temporarily set to null and then puts the token
        /// back, so the caller's request keeps working while the stored JSON has no token.
        /// </summary>
        private static string GetRequestJsonWithoutToken(CheckRequest request)
        {
            if (request == null)
                return null;

            // Секретный токен авторизации не сохраняется в журнал БД.
            var token = request.Token;
            request.Token = null;
            var json = request.ToJson();
            request.Token = token;
            return json;
        }

        /// <summary>
        /// Follows the path through the stored response. Numeric tokens convert directly; other
        /// tokens are parsed as text with invariant culture and NumberStyles.Any, so "1,500.50"
        /// gives 1500.50. Empty JSON, a missing path, text that does not parse, or JSON whose root
        /// is not an object all give null.
        /// </summary>
        private static decimal? TryReadDecimalFromResponseJson(string responseJson, params string[] path)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
                return null;

            try
            {
                var token = ResolveJsonPath(JObject.Parse(responseJson), path);
                if (token == null)
                    return null;

                switch (token.Type)
                {
                    case JTokenType.Integer:
                    case JTokenType.Float:
                        return token.Value<decimal>();
                    default:
                        return decimal.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
                            ? value
                            : (decimal?)null;
                }
            }
            catch
            {
                // Ответ хранится как свободный JSON, старые записи могут иметь другую структуру.
                return null;
            }
        }

        /// <summary>
        /// Yields the token as text, but whitespace or empty text yields null so the callers' ??
        /// chains fall through to the next source. A token that cannot be read as a string throws
        /// and is caught, so it also gives null.
        /// </summary>
        private static string TryReadStringFromResponseJson(string responseJson, params string[] path)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
                return null;

            try
            {
                var token = ResolveJsonPath(JObject.Parse(responseJson), path);
                var value = token?.Value<string>();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the path one key at a time from the root and stops with null at the first missing
        /// key. Indexing a plain value or an array by a string key throws, and the callers' catch
        /// turns that into null. An empty path returns the root.
        /// </summary>
        private static JToken ResolveJsonPath(JObject root, string[] path)
        {
            JToken current = root;
            foreach (var segment in path)
            {
                current = current?[segment];
                if (current == null)
                    return null;
            }

            return current;
        }

        /// <summary>
        /// Если смена WebKassa длится более 24 часов, фискальная операция отклоняется
        /// до закрытия смены Z-отчётом.
        /// </summary>
        private void EnsureShiftIsNotExpiredForFiscalOperations()
        {
            // Called before fiscal operations while the semaphore is held. If the X report cannot
            // be fetched the check is skipped and the operation goes on. A missing report or start
            // date, a close time that parses and is not in the future, or a start date that does
            // not parse all skip the check. Otherwise a shift older than 24 hours throws.
            ZXReportResponse report;
            try
            {
                report = _httpClient.GetXReport();
            }
            catch (Exception ex)
            {
                _logger.Warn("WebKassaCashRegister.EnsureShiftIsNotExpiredForFiscalOperations :: не удалось получить XReport, проверка пропущена | Message=" + ex.Message);
                return;
            }

            // No start date means no open shift is known, so there is nothing to limit.
            if (report == null || string.IsNullOrWhiteSpace(report.StartOn))
                return;

            // A close time at or before now means the shift is already over, so its age does not
            // matter.
            if (TryParseWebKassaWallClockToUtc(report.CloseOn, out var closeUtc) && closeUtc <= DateTime.UtcNow)
            {
                // Смена уже закрыта — проверять нечего.
                return;
            }

            // A start date in another layout is ignored instead of blocking sales.
            if (!TryParseWebKassaWallClockToUtc(report.StartOn, out var shiftStartUtc))
                return;

            // Exactly 24 hours still passes; example: a shift started 24 hours and 1 minute ago
            // throws.
            if (DateTime.UtcNow - shiftStartUtc <= TimeSpan.FromHours(24))
                return;

            _logger.Warn("WebKassaCashRegister.EnsureShiftIsNotExpiredForFiscalOperations :: смена просрочена | ShiftStart=" + report.StartOn + " CashBoxNo=" + _cashBoxNo);
            throw new DeviceException(ShiftExpiredMessage);
        }

        /// <summary>
        /// WebKassa отдает даты локального кассового дня (без смещения зоны). Строка формата
        /// <c>dd.MM.yyyy HH:mm:ss</c> переводится в UTC по зоне Asia/Almaty, а если она не найдена — по локальной зоне.
        /// </summary>
        private static bool TryParseWebKassaWallClockToUtc(string value, out DateTime utc)
        {
            // Callers must use the result only when true is returned.
            utc = default;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // The value is trimmed first, so surrounding spaces do not break the exact parse.
            if (!DateTime.TryParseExact(value.Trim(), WebKassaDateTimeFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var wall))
                return false;
            try
            {
                // Where the system does not know this zone id, TimeZoneNotFoundException sends the
                // conversion to the machine's local zone instead.
                var almaty = TimeZoneInfo.FindSystemTimeZoneById("Asia/Almaty");
                // Unspecified kind is needed because ConvertTimeToUtc rejects a Local-kind value
                // paired with a different source zone.
                var unspecified = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
                utc = TimeZoneInfo.ConvertTimeToUtc(unspecified, almaty);
                return true;
            }
            catch (TimeZoneNotFoundException)
            {
                // Both paths return true, so a wrong machine zone shifts the result instead of
                // failing it.
                utc = TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(wall, DateTimeKind.Unspecified),
                    TimeZoneInfo.Local);
                return true;
            }
        }

        /// <summary>
        /// Перенос фискальных реквизитов из ответа WebKassa в контекст операции braratroFront.
        /// </summary>
        private void SaveFiscalDataToContext(IOperationDataContext context, CheckResponse response)
        {
            // Copies the fiscal number, links, offline flag, shift and date from the response into
            // an anonymous object, whose property names become the JSON keys stored as the
            // operation's custom data.
            var fiscalData = new
            {
                fiscalDocumentNumber = response.CheckNumber,
                ticketUrl = response.TicketUrl,
                ticketPrintUrl = response.TicketPrintUrl,
                isOffline = response.CashboxOfflineMode,
                tradeOperationUrl = response.TradeOperationUrl,
                shiftNumber = response.ShiftNumber,
                dateTime = response.DateTime
            };

            context.SetCustomData(fiscalData.ToJson());
            _logger.Debug("WebKassaCashRegister.SaveFiscalDataToContext :: данные сохранены | " + $"CheckNumber={response.CheckNumber} Offline={response.CashboxOfflineMode}");
        }

        /// <summary>
        /// Maps the outcome to the host result. Online results carry the ticket URL, else the
        /// trade-operation URL, else an empty string; offline results carry a fixed message instead
        /// of a link. The document number is kept only if it parses as int, so "OFFLINE" or a
        /// number beyond int range give null. The date is this machine's local time.
        /// </summary>
        private static CashRegisterResult BuildCashRegisterResult(ChequeTask chequeTask, CheckResponse response, string documentNumber, string cashBoxNo, bool isOffline)
        {
            var link = !isOffline
                ? response.TicketUrl ?? response.TradeOperationUrl ?? string.Empty
                : "Касса работает в автономном режиме; чек отправлен в оффлайн-очередь.";

            int? checkNumber = null;
            if (!string.IsNullOrEmpty(documentNumber) && int.TryParse(documentNumber, out var parsed))
                checkNumber = parsed;

            return new CashRegisterResult(
                cashSum: null,
                oldCash: null,
                chequeNumber: null,
                chequeNumberRegisteredOnCashRegister: cashBoxNo,
                documentNumber: checkNumber,
                orderNumber: chequeTask.OrderNumber,
                billNumber: chequeTask.BillNumber,
                dateTimeOnCashRegister: DateTime.Now.ToString(),
                linkToOnlineCheque: link,
                ofdFailedCheque: null
            );
        }
        #endregion

        #region Z Report

        /// <summary>
        /// Minimal result carrying only the cashbox number; reports, session opening, money
        /// operations, text printing and bill tasks all return it.
        /// </summary>
        public CashRegisterResult GetCashRegisterData()
        {
            return new CashRegisterResult(
                cashSum: null,
                oldCash: null,
                chequeNumber: null,
                chequeNumberRegisteredOnCashRegister: _cashBoxNo,
                documentNumber: null,
                orderNumber: null,
                billNumber: null,
                dateTimeOnCashRegister: "",
                linkToOnlineCheque: "",
                ofdFailedCheque: ""
                );
        }

        /// <summary>
        /// Under the semaphore, fetches the Z report and renders it. Any failure, including a
        /// rendering error, swallows the exception and uses the host's Z_REPORT markup for this
        /// register instead. Printing happens in finally, and the inner finally releases the
        /// semaphore even if printing throws. The shift age and device state are not checked.
        /// </summary>
        public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
        {
            _logger.Info("WebKassaCashRegister.DoZReport :: начало | CashBoxNo=" + _cashBoxNo);

            _cashboxSemaphore.Wait();
            Document document = null;
            try
            {
                var zList = _httpClient.GetZReport();
                document = GenerateDocumentMarkup(zList, "Z");
                _logger.Info("WebKassaCashRegister.DoZReport :: завершено | CashBoxNo=" + _cashBoxNo);
            }
            catch
            {
                document = PluginContext.Operations.GetReportMarkupById("Z_REPORT", _cashRegisterInfo);
            }
            finally
            {
                try
                {
                    var queueRef = PluginContext.Operations.TryGetReceiptChequePrinter(false);
                    if (queueRef != null)
                        PluginContext.Operations.Print(queueRef, document, false);
                }
                finally
                {
                    _cashboxSemaphore.Release();
                }
            }

            return GetCashRegisterData();
        }

        /// <summary>
        /// Builds the status without the semaphore. Connectivity comes from a live check; the shift
        /// number is the newest one in the local cache for this cashbox. SalesCount counts every
        /// final cache row of that shift. Without a database the session status is 0 and both
        /// counts are null.
        /// </summary>
        public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
        {
            // OfflineMode below is simply the inverse of this check.
            var connected = _httpClient.CheckConnection();
            var latestShiftNumber = _dbContext?.FiscalResultCacheTable
                .Where(x => x.CashboxUniqueNumber == _cashBoxNo && x.ShiftNumber != null)
                .OrderByDescending(x => x.UpdatedDateTime)
                .Select(x => x.ShiftNumber)
                .FirstOrDefault();

            // 1 — в кэше есть смена этой кассы, 0 — смены нет.
            var sessionStatus = latestShiftNumber.HasValue ? 1 : 0;
            // No count is computed when no shift is known, so the host receives null instead of 0.
            var salesCount = latestShiftNumber.HasValue
                ? _dbContext?.FiscalResultCacheTable.Count(x =>
                    x.CashboxUniqueNumber == _cashBoxNo &&
                    x.IsFinal &&
                    x.ShiftNumber == latestShiftNumber.Value)
                : (int?)null;
            // Restaurant mode is reported whenever the host has a terminals group.
            var restaurantMode = PluginContext.Operations.GetHostTerminalsGroup() != null;

            return new CashRegisterStatus
            {
                RegisterDateTime = null,
                ErrorCode = null,
                HaveRegisterDateTime = false,
                IsOfdConnected = null,
                SessionStatus = sessionStatus,
                RestaurantMode = restaurantMode,
                OfflineMode = !connected,
                FiscalStorage = null,
                ExtendedStatus = null,
                OfdResponseCode = null,
                FnResponseCode = null,
                OfdBufferedDocuments = null,
                OfdDocumentNumber = null,
                OfdFirstUnsentDocumentNumber = null,
                OfdUrl = null,
                OfdOrgName = null,
                OfdSalesAddress = null,
                OfdChequeDateTime = null,
                OfdChequeSum = null,
                OfdTaxpayerIdNumber = null,
                StatusBarInfo = null,
                SerialNumber = _cashBoxNo,
                SessionNumber = latestShiftNumber,
                SalesSumTotal = null,
                SalesSum = null,
                RefundsCount = null,
                RefundsSum = null,
                CancelCount = null,
                CancelSum = null,
                CashPaymentSum = null,
                NonCashPaymentsSum = null,
                SalesCount = salesCount
            };
        }

        /// <summary>
        /// Same pattern as DoZReport but for the X report: render on success, fall back to the
        /// host's X_REPORT markup on any failure, print in finally and release the semaphore in the
        /// inner finally.
        /// </summary>
        public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
        {
            _logger.Info("WebKassaCashRegister.DoXReport :: начало | CashBoxNo=" + _cashBoxNo);

            _cashboxSemaphore.Wait();
            Document document = null;
            try
            {
                var xList = _httpClient.GetXReport();
                document = GenerateDocumentMarkup(xList, "X");
                _logger.Info("WebKassaCashRegister.DoXReport :: завершено | CashBoxNo=" + _cashBoxNo);
            }
            catch 
            {
                document = PluginContext.Operations.GetReportMarkupById("X_REPORT", _cashRegisterInfo);
            }
            finally
            {
                try
                {
                    var queueRef = PluginContext.Operations.TryGetReceiptChequePrinter(false);
                    if(queueRef != null)
                        PluginContext.Operations.Print(queueRef, document, false);
                }
                finally
                {
                    _cashboxSemaphore.Release();
                }
            }
            return GetCashRegisterData();
        }

        /// <summary>
        /// Renders a Z or X report into printer markup: header, cashbox ids, dates, cashier,
        /// counters, offline notices, then the sell, buy and both return sections and the OFD and
        /// non-resettable totals, each only when present. XAttribute rejects null values, so a null
        /// field in the report makes this method throw, and DoZReport and DoXReport then fall back
        /// to the host markup.
        /// </summary>
        private Document GenerateDocumentMarkup(ZXReportResponse result, string report)
        {
            var document = new XElement("doc");

            document.Add(new XElement("center", result.TaxPayerName));
            document.Add(new XElement("pair", new XAttribute("left", "ИИН/БИН:"), new XAttribute("right", "Плательщик НДС:")));
            // The VAT column shows the series and number separated by a space when the payer is a
            // VAT payer, and an empty string otherwise.
            document.Add(new XElement("pair", new XAttribute("left", result.TaxPayerIN), new XAttribute("right", result.TaxPayerVAT ? result.TaxPayerVATSeria + " " + result.TaxPayerVATNumber : "")));
            document.Add(new XElement("center", new XElement("f1", report + "-отчёт")));

            document.Add(new XElement("pair", new XAttribute("left", "ЗНК:"), new XAttribute("right", result.CashboxSN)));
            document.Add(new XElement("pair", new XAttribute("left", "ИНК:"), new XAttribute("right", result.CashboxIN)));
            document.Add(new XElement("pair", new XAttribute("left", "РНК:"), new XAttribute("right", result.CashboxRN)));

            document.Add(new XElement("pair", new XAttribute("left", "Дата смены:"), new XAttribute("right", result.StartOn)));
            document.Add(new XElement("pair", new XAttribute("left", "Дата отчета:"), new XAttribute("right", result.ReportOn)));
            // Only Z reports show a close date, and the start date stands in when CloseOn is null.
            if (report == "Z")
                document.Add(new XElement("pair", new XAttribute("left", "Дата закрытия смены:"), new XAttribute("right", result.CloseOn ?? result.StartOn)));

            document.Add(new XElement("pair", new XAttribute("left", "Код кассира:"), new XAttribute("right", result.CashierCode)));
            document.Add(new XElement("pair", new XAttribute("left", "ФИО кассира:"), new XAttribute("right", result.CashierName)));

            document.Add(new XElement("pair", new XAttribute("left", "Номер смены:"), new XAttribute("right", result.ShiftNumber)));
            document.Add(new XElement("pair", new XAttribute("left", "Кол-во документов:"), new XAttribute("right", result.DocumentCount)));
            document.Add(new XElement("pair", new XAttribute("left", "Внесения:"), new XAttribute("right", result.PutMoneySum)));
            document.Add(new XElement("pair", new XAttribute("left", "Изъятия:"), new XAttribute("right", result.TakeMoneySum)));
            document.Add(new XElement("pair", new XAttribute("left", "Контрольная сумма:"), new XAttribute("right", result.ControlSum)));
            document.Add(new XElement("pair", new XAttribute("left", "Контрольная сумма:"), new XAttribute("right", result.ControlSum)));

            // The two offline notices are independent, so a report can print both.
            if (result.OfflineMode)
                document.Add(new XElement("center", new XElement("f0", "Работа в автономном режиме.")));

            if (result.CashboxOfflineMode)
                document.Add(new XElement("center", new XElement("f0", "Касса в автономном режиме.")));

            document.Add(new XElement("pair", new XAttribute("left", "Сумма наличных в кассе:"), new XAttribute("right", result.ControlSum)));

            // Each section lists payments by type ordered by Type; a null payment list prints the
            // totals without that breakdown.
            if (result.Sell != null)
            {
                var sell = result.Sell;
                document.Add(new XElement("center", new XElement("f0", "Продажи:")));

                document.Add(new XElement("pair", new XAttribute("left", "Скидка:"), new XAttribute("right", sell.Discount)));
                document.Add(new XElement("pair", new XAttribute("left", "Наценка:"), new XAttribute("right", sell.Markup)));
                document.Add(new XElement("pair", new XAttribute("left", "Получено:"), new XAttribute("right", sell.Taken)));
                document.Add(new XElement("pair", new XAttribute("left", "Сдача:"), new XAttribute("right", sell.Change)));
                document.Add(new XElement("pair", new XAttribute("left", "Кол-во в смене:"), new XAttribute("right", sell.Count)));
                document.Add(new XElement("pair", new XAttribute("left", "Кол-во всего:"), new XAttribute("right", sell.TotalCount)));
                document.Add(new XElement("pair", new XAttribute("left", "НДС:"), new XAttribute("right", sell.VAT)));
                if (sell.PaymentsByTypes != null)
                {
                    foreach (var item in sell.PaymentsByTypes.OrderBy(x => x.Type))
                    {
                        document.Add(new XElement("pair", new XAttribute("left", "Тип:"), new XAttribute("right", item.Type)));
                        document.Add(new XElement("pair", new XAttribute("left", "Сумма:"), new XAttribute("right", item.Sum)));
                    }
                }
            }
            if (result.Buy != null)
            {
                var buy = result.Buy;
                document.Add(new XElement("center", new XElement("f0", "Покупки:")));

                document.Add(new XElement("pair", new XAttribute("left", "Скидка:"), new XAttribute("right", buy.Discount)));
                document.Add(new XElement("pair", new XAttribute("left", "Наценка:"), new XAttribute("right", buy.Markup)));
                document.Add(new XElement("pair", new XAttribute("left", "Получено:"), new XAttribute("right", buy.Taken)));
                document.Add(new XElement("pair", new XAttribute("left", "Сдача:"), new XAttribute("right", buy.Change)));
                document.Add(new XElement("pair", new XAttribute("left", "Кол-во в смене:"), new XAttribute("right", buy.Count)));
                document.Add(new XElement("pair", new XAttribute("left", "Кол-во всего:"), new XAttribute("right", buy.TotalCount)));
                document.Add(new XElement("pair", new XAttribute("left", "НДС:"), new XAttribute("right", buy.VAT)));
                if (buy.PaymentsByTypes != null)
                {
                    foreach (var item in buy.PaymentsByTypes.OrderBy(x => x.Type))
                    {
                        document.Add(new XElement("pair", new XAttribute("left", "Тип:"), new XAttribute("right", item.Type)));
                        document.Add(new XElement("pair", new XAttribute("left", "Сумма:"), new XAttribute("right", item.Sum)));
                    }
                }
            }

            if (result.ReturnSell != null)
            {
                var sell = result.ReturnSell;
                document.Add(new XElement("center", new XElement("f0", "Возвраты продаж:")));

                document.Add(new XElement("pair", new XAttribute("left", "Скидка:"), new XAttribute("right", sell.Discount)));
                document.Add(new XElement("pair", new XAttribute("left", "Наценка:"), new XAttribute("right", sell.Markup)));
                document.Add(new XElement("pair", new XAttribute("left", "Получено:"), new XAttribute("right", sell.Taken)));
                document.Add(new XElement("pair", new XAttribute("left", "Сдача:"), new XAttribute("right", sell.Change)));
                document.Add(new XElement("pair", new XAttribute("left", "Кол-во в смене:"), new XAttribute("right", sell.Count)));
                document.Add(new XElement("pair", new XAttribute("left", "Кол-во всего:"), new XAttribute("right", sell.TotalCount)));
                document.Add(new XElement("pair", new XAttribute("left", "НДС:"), new XAttribute("right", sell.VAT)));
                if (sell.PaymentsByTypes != null)
                {
                    foreach (var item in sell.PaymentsByTypes.OrderBy(x => x.Type))
                    {
                        document.Add(new XElement("pair", new XAttribute("left", "Тип:"), new XAttribute("right", item.Type)));
                        document.Add(new XElement("pair", new XAttribute("left", "Сумма:"), new XAttribute("right", item.Sum)));
                    }
                }
            }
            if (result.ReturnBuy != null)
            {
                var buy = result.ReturnBuy;
                document.Add(new XElement("center", new XElement("f0", "Возвраты покупок:")));

                document.Add(new XElement("pair", new XAttribute("left", "Скидка:"), new XAttribute("right", buy.Discount)));
                document.Add(new XElement("pair", new XAttribute("left", "Наценка:"), new XAttribute("right", buy.Markup)));
                document.Add(new XElement("pair", new XAttribute("left", "Получено:"), new XAttribute("right", buy.Taken)));
                document.Add(new XElement("pair", new XAttribute("left", "Сдача:"), new XAttribute("right", buy.Change)));
                document.Add(new XElement("pair", new XAttribute("left", "Кол-во в смене:"), new XAttribute("right", buy.Count)));
                document.Add(new XElement("pair", new XAttribute("left", "Кол-во всего:"), new XAttribute("right", buy.TotalCount)));
                document.Add(new XElement("pair", new XAttribute("left", "НДС:"), new XAttribute("right", buy.VAT)));
                if (buy.PaymentsByTypes != null)
                {
                    foreach (var item in buy.PaymentsByTypes.OrderBy(x => x.Type))
                    {
                        document.Add(new XElement("pair", new XAttribute("left", "Тип:"), new XAttribute("right", item.Type)));
                        document.Add(new XElement("pair", new XAttribute("left", "Сумма:"), new XAttribute("right", item.Sum)));
                    }
                }
            }

            // OFD details print in Russian, Kazakh and English, followed by host and code.
            if (result.Ofd != null)
            {
                var ofd = result.Ofd;
                document.Add(new XElement("pair", new XAttribute("left", "Наименование ОФД (рус):"), new XAttribute("right", ofd.Name)));
                document.Add(new XElement("pair", new XAttribute("left", "Наименование ОФД (кз):"), new XAttribute("right", ofd.NameKz)));
                document.Add(new XElement("pair", new XAttribute("left", "Наименование ОФД (en):"), new XAttribute("right", ofd.NameEn)));
                document.Add(new XElement("pair", new XAttribute("left", "Адрес ОФД:"), new XAttribute("right", ofd.Host)));
                document.Add(new XElement("pair", new XAttribute("left", "Код ОФД:"), new XAttribute("right", ofd.Code)));
            }

            // Start and end totals print only when the report includes them.
            if (result.StartNonNullable != null)
            {
                document.Add(new XElement("center", new XElement("f0", "Необнуляемые суммы на начало смены:")));
                var start = result.StartNonNullable;
                document.Add(new XElement("pair", new XAttribute("left", "Продажи:"), new XAttribute("right", start.Sell)));
                document.Add(new XElement("pair", new XAttribute("left", "Покупки:"), new XAttribute("right", start.Buy)));
                document.Add(new XElement("pair", new XAttribute("left", "Возвраты продаж :"), new XAttribute("right", start.ReturnSell)));
                document.Add(new XElement("pair", new XAttribute("left", "Возвраты покупок :"), new XAttribute("right", start.ReturnBuy)));
            }

            if (result.EndNonNullable != null)
            {
                document.Add(new XElement("center", new XElement("f0", "Необнуляемые суммы на конец смены:")));
                var end = result.EndNonNullable;
                document.Add(new XElement("pair", new XAttribute("left", "Продажи:"), new XAttribute("right", end.Sell)));
                document.Add(new XElement("pair", new XAttribute("left", "Покупки:"), new XAttribute("right", end.Buy)));
                document.Add(new XElement("pair", new XAttribute("left", "Возвраты продаж :"), new XAttribute("right", end.ReturnSell)));
                document.Add(new XElement("pair", new XAttribute("left", "Возвраты покупок :"), new XAttribute("right", end.ReturnBuy)));
            }

            return new Document() { Markup = document };
        }

        /// <summary>
        /// Prints nothing and ignores the task; the caller gets only the cashbox number.
        /// </summary>
        public CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager)
        {
            return GetCashRegisterData();
        }

        /// <summary>
        /// Prepares a shift under the semaphore: checks credentials, refreshes the token with the
        /// stored API key, merges print details from the X report, then records the shift locally.
        /// Missing credentials throw InvalidOperationException to the caller unchanged. The X
        /// report step is inlined rather than calling
        /// TryRefreshReceiptContextFromXReportBestEffort, because that helper waits on the same
        /// non-reentrant semaphore and would block here.
        /// </summary>
        public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
        {
            _logger.Info("WebKassaCashRegister.DoOpenSession :: начало | CashBoxNo=" + _cashBoxNo + " Cashier=" + task?.CashierName);
            _cashboxSemaphore.Wait();
            try
            {
                var login = _wkSettings.Login?.Value ?? string.Empty;
                var password = _wkSettings.Password?.Value ?? string.Empty;
                if (string.IsNullOrEmpty(login)) throw new InvalidOperationException("Логин не задан.");
                if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("Пароль не задан.");

                // Uses the key chosen by the last Start, so the token is refreshed against the
                // same environment.
                _httpClient.RefreshTokenForSessionOpen(_apiKey, login, password);
                _logger.Info($"WebKassaCashRegister.DoOpenSession :: проверка/обновление токена перед открытием смены выполнена | CashBoxNo={_cashBoxNo}");

                // A failed X report only skips the print-details cache; opening the session goes
                // on.
                try
                {
                    var xz = _httpClient.GetXReport();
                    _httpClient.TryMergeReceiptContextFromXReport(xz);
                }
                catch (Exception ex)
                {
                    _logger.Debug("WebKassaCashRegister.DoOpenSession :: кэш реквизитов печати из XReport пропущен | " + ex.Message);
                }

                // Фиксируем открытие смены в локальной БД.
                _dbContext?.OpenShift(task?.CashierName);
                // Without a database no shift is recorded locally, yet the method still reports
                // completion.
                _logger.Info("WebKassaCashRegister.DoOpenSession :: завершено | CashBoxNo=" + _cashBoxNo);
            }
            finally
            {
                _cashboxSemaphore.Release();
            }
            return GetCashRegisterData();
        }

        /// <summary>
        /// Cash deposit under the semaphore after the shift check. task.Id must have a value,
        /// because Nullable.Value throws otherwise; its text is passed to the client as the
        /// operation's identifier.
        /// </summary>
        public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
        {
            _logger.Info($"WebKassaCashRegister.DoPayIn :: начало | Sum={task.Sum} CashBoxNo={_cashBoxNo}");
            _cashboxSemaphore.Wait();
            try
            {
                EnsureShiftIsNotExpiredForFiscalOperations();
                // Errors from the client propagate to the caller without being wrapped.
                _httpClient.MoneyOperation(EnumMoneyOperationType.PayIn, task.Sum, task.Id.Value.ToString());
                _logger.Info($"WebKassaCashRegister.DoPayIn :: завершено | Sum={task.Sum}");
            }
            finally { _cashboxSemaphore.Release(); }
            return GetCashRegisterData();
        }

        /// <summary>
        /// Cash withdrawal with the same rules as DoPayIn: shift check first, task.Id required,
        /// client errors propagate unchanged.
        /// </summary>
        public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
        {
            _logger.Info($"WebKassaCashRegister.DoPayOut :: начало | Sum={task.Sum} CashBoxNo={_cashBoxNo}");
            _cashboxSemaphore.Wait();
            try
            {
                EnsureShiftIsNotExpiredForFiscalOperations();
                _httpClient.MoneyOperation(EnumMoneyOperationType.PayOut, task.Sum, task.Id.Value.ToString());
                _logger.Info($"WebKassaCashRegister.DoPayOut :: завершено | Sum={task.Sum}");
            }
            finally { _cashboxSemaphore.Release(); }
            return GetCashRegisterData();
        }

        /// <summary>
        /// Does nothing; no drawer command exists in this driver.
        /// </summary>
        public void OpenDrawer(IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Always reports the drawer as open.
        /// </summary>
        public bool IsDrawerOpened()
        {
            return true;
        }
        public QueryInfoResult GetQueryInfo()
        {
            return new QueryInfoResult();
        }

        /// <summary>
        /// Passes the lookup straight to the HTTP client without taking the semaphore.
        /// </summary>
        public FiscalResultCache GetFiscalResultByExternalCheckNumber(string externalCheckNumber)
        {
           return _httpClient.GetFiscalResultByExternalCheckNumber(externalCheckNumber);
        }

        /// <summary>
        /// Returns an empty result; direct commands are not supported.
        /// </summary>
        public DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager)
        {
            return new DirectIoResult(null, null);
        }

        public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
        {
            // Предварительные счета не фискализируются.
            return GetCashRegisterData();
        }

        /// <summary>
        /// Customer display calls are accepted and ignored.
        /// </summary>
        public void CustomerDisplayIdle(TimeSpan timeToIdle)
        {

        }

        public void CustomerDisplayText(CustomerDisplayTextTask task)
        {
        }

        /// <summary>
        /// Reports printing capabilities. Font0Width falls back to 48 when unset and is cast to
        /// int; the smaller fonts use integer division, so 48 gives 24 and 16, and 42 gives 21 and
        /// 14.
        /// </summary>
        public CashRegisterDriverParameters GetCashRegisterDriverParameters()
        {
            var defaultFontWidth = (int)_cashRegisterSettings.Font0Width.Value.GetValueOrDefault(48);
            return new CashRegisterDriverParameters
            {
                CanPrintText = true,
                CanPrintBarcode = true,
                CanPrintLogo = true,
                CanPrintQRCode = true,
                CanUseFontSizes = true,
                Font0Width = defaultFontWidth,
                Font1Width = defaultFontWidth / 2,
                Font2Width = defaultFontWidth / 3,
                IsCancellationSupported = false,
                ZeroCashOnClose = true,
                SupportsPayInAfterSessionClose = false,
                IsBillTaskSupported = false,
                NeedToCheckBillNumber = false,
                IsRegisterStatusSupported = true,
                PrintNonFiscalPrepayCheque = true,
                PrintDetailedChequeWithPrepay = true,
                IsCustomDuplicateCheckSupported = false
            };
        }
        #endregion

        #region УНИЧТОЖИТЬ И ИЗБАВИТЬСЯ

        /// <summary>
        /// Unregisters from the background sender first, so it cannot wait on the semaphore after
        /// it is disposed. Then it disposes the database, HTTP client, semaphore and scope; any
        /// later call that waits on the semaphore throws ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            OfflineQueueBackgroundSender.Instance.Unregister(_deviceId);
           _dbContext?.Dispose();
            _httpClient?.Dispose();
            _cashboxSemaphore?.Dispose();
            _scope?.Dispose();
            _logger?.Info($"WebKassaCashRegister.Dispose :: ресурсы освобождены | DeviceId={_deviceId}");
        }

        #endregion
    }
}
