/*
 * Fiscalizes cheques for one cashbox through the WebKassa HTTP API and serves the host's cash
 * register calls. Start logs in, checks that the cashbox is ready, configures the shared HTTP
 * client, prepares the local per-cashbox database and registers this device with the background
 * offline-queue sender; Stop and Dispose remove that registration. DoCheque sorts each task into
 * prepayment payment, prepayment refund, final payment or final refund, builds a request through
 * ChequeMapper, sends or queues it and records prepayment operations locally. It then stores
 * fiscal data on the operation, builds the result and prints a receipt. Cheques, reports, shift
 * opening, pay-ins, pay-outs and background resends run under one shared semaphore, so they never
 * overlap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Threading;
using System.Xml.Linq;
using Polly.Timeout;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Device.Results;
using Brarovo.Front.Api.Data.Device.Settings;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.WebKassaKzPlugin.Helpers;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Resources;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Background;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Client;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;
using Microsoft.Extensions.DependencyInjection;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry;


namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
	/// <summary>
	/// Every service comes from the injected scope, and Dispose disposes that scope, so one
	/// instance owns its scope for its whole life.
	/// </summary>
	internal sealed class WebKassaCashRegister(Guid deviceId, CashRegisterSettings settings, IServiceScope scope) : ICashRegister
	{
		/// <summary>
		/// Fixed UTC+5 zone with no daylight rules. It is used only when the system does not know
		/// the "Asia/Almaty" zone id. For example, a wall clock of 10:00 converts to 05:00 UTC.
		/// </summary>
		private static readonly TimeZoneInfo KazakhstanTimeZone = TimeZoneInfo.CreateCustomTimeZone(
			"Kazakhstan",
			TimeSpan.FromHours(5),
			"Kazakhstan",
			"Kazakhstan");

		private readonly Guid _deviceId = deviceId;
		/// <summary>
		/// Field initializers run in declaration order, so this throws ArgumentNullException before
		/// the service lookups below can dereference a null scope.
		/// </summary>
		private readonly IServiceScope _scope = scope ?? throw new ArgumentNullException(nameof(scope));
		/// <summary>
		/// Shared HTTP client whose base URL, language, token, cashbox number and timeout are set
		/// by Start and DoOpenSession. Those calls must run before any fiscal request uses it.
		/// </summary>
		private readonly WebKassaHttpClient _httpClient = scope.ServiceProvider.GetRequiredService<WebKassaHttpClient>();
		private readonly IWebKassaDbContextFactory _dbContextFactory = scope.ServiceProvider.GetRequiredService<IWebKassaDbContextFactory>();
		private readonly IPluginLogger _logger = scope.ServiceProvider.GetRequiredService<IPluginLogger>();
		private readonly ITelemetryService _telemetry = scope.ServiceProvider.GetRequiredService<ITelemetryService>();
		private readonly IPluginContext _pluginContext = scope.ServiceProvider.GetRequiredService<IPluginContext>();
		/// <summary>
		/// Holds the payment-screen button subscription. Start disposes any previous set and
		/// creates a new one, and Stop disposes it.
		/// </summary>
		private CompositeDisposable _subscriptions;
		/// <summary>
		/// Start moves this to Starting, then to Running on success or Stopped on any failure. Only
		/// Running lets DoCheque proceed.
		/// </summary>
		private State _state = State.Stopped;
		/// <summary>
		/// Contact chosen on the payment screen for the next cheque. DoCheque copies it into the
		/// task and clears it in its finally block, so a choice applies to one cheque attempt only.
		/// </summary>
		private string _phoneNumber;
		private string _email;

		public Guid DeviceId => _deviceId;

		/// <summary>
		/// Setup replaces this field. The wrappers below read it on every access, so settings read
		/// through them pick up new values on their next use.
		/// </summary>
		private CashRegisterSettings _cashRegisterSettings = settings;
		/// <summary>
		/// A new settings wrapper is built on each access, so it always reflects the current field
		/// instead of a snapshot.
		/// </summary>
		private WebKassaKzPluginCashRegisterSettings _wkSettings => new(_cashRegisterSettings);
		/// <summary>
		/// Looked up from the host on each access rather than cached.
		/// </summary>
		private ICashRegisterInfo _cashRegisterInfo => _pluginContext.GetCashRegisterInfoById(_deviceId);
		public string DeviceName => _cashRegisterSettings.FriendlyName;
		/// <summary>
		/// Filled by ApplyConnectionSettings and passed to authorization and token refresh. It
		/// stays empty until that runs.
		/// </summary>
		private string _apiKey = string.Empty;
		/// <summary>
		/// Binary semaphore guarding every cashbox call: cheques, reports, shift opening, pay-ins,
		/// pay-outs, the X-report refresh and background resends. It is not reentrant, so code that
		/// already holds it must never call a method that waits on it again.
		/// </summary>
		private readonly SemaphoreSlim _cashboxSemaphore = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Stays empty until Start accepts a ready cashbox. While it is empty, TryOpenDbContext
		/// returns null and every database step guarded by ?. is skipped.
		/// </summary>
		private string _cashBoxNo = string.Empty;
		private const string ShiftExpiredMessage = "Смена WebKassa длится более 24 часов. Закройте смену (Z-отчет) и откройте новую перед фискализацией.";
		/// <summary>
		/// Day-first wall-clock format, 24-hour, parsed exactly with the invariant culture,
		/// matching the StartOn and CloseOn fields of the X-report.
		/// </summary>
		private const string WebKassaDateTimeFormat = "dd.MM.yyyy HH:mm:ss";

		/// <summary>
		/// Comment repeats the state name, so the host shows, for example, "Running" next to the
		/// device.
		/// </summary>
		public DeviceInfo GetDeviceInfo() => new()
		{
			State = _state,
			Comment = _state.ToString(),
			Settings = _cashRegisterSettings
		};
		/// <summary>
		/// Returns a new context for the current cashbox, or null before Start has stored one. Each
		/// caller owns the context and disposes it with using.
		/// </summary>
		private DbContext TryOpenDbContext()
		{
			if (string.IsNullOrWhiteSpace(_cashBoxNo))
			{
				return null;
			}

			return _dbContextFactory.Create(_cashBoxNo);
		}

		public void Start()
		{
			try
			{
				// Disposes the subscriptions of an earlier Start, so a restart does not keep an
				// old button subscription alive next to the new one.
				_subscriptions?.Dispose();
				_subscriptions = new CompositeDisposable();
				_state = State.Starting;

				_logger.Info($"WebKassaCashRegister.Start :: начало | DeviceId={_deviceId}");

				// Read first, but validated only after login and password, so the first missing
				// value in that order is the one reported.
				var cashBoxNo = _wkSettings.CashBoxUnitNo?.Value;
				// Sets the base URL and API key before authorization needs them.
				ApplyConnectionSettings();
				var login = _wkSettings.Login?.Value ?? string.Empty;
				var password = _wkSettings.Password?.Value ?? string.Empty;
				// Uses the name of the option marked as default. It is empty when no option is
				// marked.
				var language = _wkSettings.Language?.Values?
						   .FirstOrDefault(x => x.IsDefault)?.Name ?? string.Empty;
				_httpClient.SetLanguage(language);

				// Each missing value throws InvalidOperationException. The catch below turns it
				// into DeviceNotStartedException and shows the message to the user.
				if (string.IsNullOrEmpty(login))
				{
					throw new InvalidOperationException("Логин не задан.");
				}
				if (string.IsNullOrEmpty(password))
				{
					throw new InvalidOperationException("Пароль не задан.");
				}
				if (string.IsNullOrEmpty(cashBoxNo))
				{
					throw new InvalidOperationException("Не указан номер кассы (ЗНК).");
				}

				// Logs in with the API key chosen by ApplyConnectionSettings. This must come
				// before GetCashboxes.
				_httpClient.Authorization(_apiKey, login, password);

				var cashboxes = _httpClient.GetCashboxes(cashBoxNo).List;
				// Matches the unique number exactly. A null list and a list without the number are
				// both treated as not found.
				var info = cashboxes?.FirstOrDefault(x => x.UniqueNumber == cashBoxNo);

				if (info is null)
				{
					throw new InvalidOperationException(
						$"Касса с ЗНК {cashBoxNo} не найдена в ответе WebKassa.");
				}

				// Only ReadyToWork lets initialization continue. Every listed blocking status and
				// any unknown value throw, and the catch rethrows them as
				// DeviceNotStartedException with the same message. The order of the case labels
				// does not matter in C#.
				switch (info.CurrentStatus)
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
					default:
						throw new ArgumentOutOfRangeException(nameof(info.CurrentStatus),
							$"Неизвестный статус кассы: {info.CurrentStatus}");

					case EnumCashboxCurrentStatus.ReadyToWork:
						// Касса готова — продолжаем инициализацию
						break;
				}

				// Stored only after the status check passes. A rejected cashbox leaves any earlier
				// number in place.
				_cashBoxNo = cashBoxNo;
				_httpClient.SetCashbox(_cashBoxNo);
				var timeoutSeconds = _wkSettings.RequestTimeoutSeconds?.Value;
				// A missing or non-positive timeout falls back to 15 seconds: 0 gives 15, and 30
				// gives 30. The int cast drops any fraction.
				if (timeoutSeconds.HasValue && timeoutSeconds.Value > 0)
				{
					_httpClient.SetRequestTimeoutSeconds((int)timeoutSeconds.Value);
				}
				else
				{
					_httpClient.SetRequestTimeoutSeconds(15);
				}

				// In offline mode the database is neither created nor refreshed here. The cashbox
				// number is already stored, though, so TryOpenDbContext still returns a context
				// for it later.
				if (info.IsOffline)
				{
					_logger.Warn(
						$"WebKassaCashRegister.Start :: касса в оффлайн-режиме, БД не инициализирована | CashBoxNo={cashBoxNo}");
				}
				else
				{
					// The database must exist before the X-report refresh and before any cheque
					// writes prepayment records.
					_dbContextFactory.EnsureDatabaseCreated(cashBoxNo);
					_logger.Info($"WebKassaCashRegister.Start :: база данных инициализирована | CashBoxNo={cashBoxNo}");
					// Takes the cashbox semaphore itself and swallows every failure, so a missing
					// X-report never stops Start.
					TryRefreshReceiptContextFromXReportBestEffort("Start");
				}

				// Set before telemetry and button registration. A failure in those later steps
				// still lands in the catch, which resets the state to Stopped.
				_state = State.Running;

				// When unset, metrics are on, traces are off and the export interval is 60
				// seconds.
				_telemetry.Initialize(
					_wkSettings.TelemetryCollectorUrl?.Value ?? string.Empty,
					_wkSettings.TelemetryAuthToken?.Value,
					_wkSettings.TelemetryCollectMetrics?.Value ?? true,
					_wkSettings.TelemetryCollectTraces?.Value ?? false,
					(int)(_wkSettings.TelemetryExportInterval?.Value ?? 60));
				_telemetry.TrackPluginStarted();
				// Регистрируем устройство в глобальном фоновом отправщике: пока оно запущено, его
				// очередь оффлайн-чеков будет периодически досылаться.
				OfflineQueueBackgroundSender.Instance.Register(_deviceId, TrySendPendingRequestsOnly);

				_logger.Info($"WebKassaCashRegister.Start :: завершено | CashBoxNo={cashBoxNo} Offline={info.IsOffline}");

				// The notice names the mode as autonomous or online, depending on the cashbox's
				// offline flag.
				_pluginContext.AddNotificationMessage(
					$"Касса {cashBoxNo} готова к работе.\nРежим работы: {(info.IsOffline ? "автономный" : "онлайн")}",
					_cashRegisterInfo.FriendlyName);

				// Adds the payment-screen button that runs WebKassaButton. The long string
				// argument is passed through unchanged. The second item of the returned tuple is
				// disposable and is kept, so Stop or the next Start disposes it.
				var braratroEvent = _pluginContext.AddButtonToPaymentScreen("WEBKASSA Электронный чек",
					false, true, WebKassaButton,
					"m16.691264,-0.5c-9.42237,0 -17.0549,7.60795 -17.0549,17c0,9.392 7.63253,17 17.0549,17c9.4224,0 17.0549,-7.608 17.0549,-17c0,-9.39205 -7.6325,-17 -17.0549,-17zm-3.5876,9.11697c0.1971,-0.73879 0.41,-1.43042 0.6545,-2.05132c0.4809,-1.24179 1.025,-2.17707 1.5769,-2.78225c0.5441,-0.59732 1.0014,-0.77808 1.3562,-0.77808c0.3548,0 0.8122,0.18076 1.3641,0.77808c0.5441,0.60518 1.0881,1.54046 1.5691,2.78225l0.0079,0c0.2365,0.6209 0.4573,1.31253 0.6465,2.05132c0.1577,0.58163 -0.2996,1.13963 -0.8988,1.13963l-5.3696,0c-0.6072,0 -1.0566,-0.558 -0.9068,-1.13963zm-8.50773,12.37863c-0.40213,0 -0.76483,-0.2515 -0.87522,-0.6366c-0.37059,-1.2261 -0.56771,-2.5229 -0.56771,-3.859c0,-1.3361 0.18924,-2.6093 0.55982,-3.859c0.11828,-0.3851 0.48098,-0.6366 0.88311,-0.6366l4.51801,0c0.57562,0 1.00922,0.4951 0.96192,1.061c-0.1025,1.1082 -0.1498,2.2557 -0.1498,3.4346c0,1.1789 0.0473,2.295 0.1498,3.4346c0.0552,0.5659 -0.3863,1.061 -0.95403,1.061l-4.5259,0zm5.87423,7.4901c-1.79777,-0.9353 -3.36685,-2.2557 -4.589,-3.8747c-0.44155,-0.5816 0,-1.3676 0.73329,-1.3676l3.13821,0c0.4573,0 0.8515,0.3223 0.9461,0.7702c0.2602,1.1711 0.5835,2.2557 0.9541,3.2224c0.2996,0.786 -0.4337,1.6348 -1.1827,1.2497zm1.1827,-22.72957c-0.3942,1.05316 -0.7175,2.12991 -0.9541,3.22237c-0.1025,0.448 -0.4888,0.7781 -0.9461,0.7781l-3.13821,0c-0.73329,0 -1.17484,-0.79382 -0.73329,-1.37542c1.22215,-1.61904 2.79123,-2.93943 4.589,-3.86685c0.749,-0.38511 1.4823,0.46371 1.1827,1.2418zm8.6339,18.61907c-0.1813,0.6916 -0.4021,1.3832 -0.6623,2.0592c-0.481,1.2417 -1.025,2.177 -1.5691,2.7743c-0.5519,0.6052 -1.0093,0.786 -1.3641,0.786c-0.3548,0 -0.8121,-0.1808 -1.3562,-0.786c-0.5519,-0.5973 -1.096,-1.5326 -1.5769,-2.7743c-0.2602,-0.676 -0.4731,-1.3676 -0.6624,-2.0592c-0.1498,-0.5816 0.2997,-1.1318 0.9068,-1.1318l5.3853,0c0.5993,0 1.0487,0.5502 0.8989,1.1318zm0.7333,-4.2048c-0.0473,0.4715 -0.4573,0.8252 -0.9304,0.8252l-6.7889,0c-0.4809,0 -0.8831,-0.3537 -0.9304,-0.8331c-0.1261,-1.2182 -0.1892,-2.4364 -0.1892,-3.6625c0,-1.2261 0.0631,-2.5072 0.1813,-3.6704c0.0552,-0.4715 0.4574,-0.8252 0.9383,-0.8252l6.781,0c0.481,0 0.891,0.3537 0.9383,0.8252c0.1183,1.1632 0.1814,2.3972 0.1814,3.6704c0,1.2732 -0.0631,2.5072 -0.1814,3.6704zm1.8924,-15.65607c1.7977,0.92742 3.3747,2.24781 4.5968,3.86685c0.4416,0.5816 -0.0079,1.37542 -0.7411,1.37542l-3.1382,0c-0.4573,0 -0.8437,-0.3301 -0.9383,-0.77024c-0.2681,-1.17892 -0.5835,-2.26352 -0.962,-3.23023c-0.2996,-0.77809 0.4337,-1.62691 1.1828,-1.2418zm4.5968,20.09667c-1.2221,1.619 -2.7991,2.9394 -4.5968,3.8747c-0.7491,0.3851 -1.4745,-0.4559 -1.1828,-1.2497c0.3943,-1.0453 0.7176,-2.122 0.962,-3.2224c0.0946,-0.4401 0.4888,-0.7702 0.9462,-0.7702l3.1303,0c0.7332,0 1.1827,0.786 0.7411,1.3676zm1.2774,-3.6154l-4.518,0c-0.5678,0 -1.0093,-0.4951 -0.962,-1.061c0.1025,-1.1082 0.1498,-2.2557 0.1498,-3.4346c0,-1.1789 -0.0473,-2.3264 -0.1498,-3.4346c-0.0473,-0.5659 0.3942,-1.061 0.962,-1.061l4.518,0c0.4021,0 0.7648,0.2515 0.8831,0.6366c0.3706,1.2497 0.5598,2.5465 0.5598,3.859c0,1.3125 -0.1892,2.6093 -0.5677,3.859c-0.1104,0.3851 -0.4731,0.6366 -0.8752,0.6366z");
				// Adding it to the composite ties its lifetime to the subscriptions created at the
				// top of Start.
				_subscriptions.Add(braratroEvent.Item2);
			}
			catch (Exception ex)
			{
				// Any failure above leaves the device Stopped, logs it, shows the message and
				// rethrows it as DeviceNotStartedException. A DeviceNotStartedException from the
				// status switch is wrapped again with the same message.
				_state = State.Stopped;
				_logger.Error($"WebKassaCashRegister.Start :: ошибка | Message={ex.Message}", ex);
				_pluginContext.AddErrorMessage(ex.Message, _cashRegisterInfo.FriendlyName);
				throw new DeviceNotStartedException(ex.Message);
			}
		}

		/// <summary>
		/// Only Item3, the view manager, is used, for all prompts. Choosing email keeps a valid
		/// address, and choosing phone keeps the number from the phone dialog. Any other chooser
		/// index changes nothing. The stored values are consumed by the next DoCheque.
		/// </summary>
		private void WebKassaButton((IOrder, IOperationService, IViewManager, (Guid, string, bool, string)) tuple)
		{
			var contactType = tuple.Item3.ShowChooserPopup(
				"Отправка электронного чека",
				new List<string> { "Электронная почта", "Телефон" });

			switch (contactType)
			{
				case 0:
					// Prefilled with the last stored address. An invalid entry shows an error and
					// keeps the previous value.
					var email = tuple.Item3.ShowKeyboard("Введите адрес электронной почты", _email);

					if (email.IsValidEmail())
					{
						_email = email;
					}
					else
					{
						tuple.Item3.ShowErrorPopup("Не введен или неверный формат электронного адреса.");
					}
					break;

				case 1:
					// Only a PhoneInputDialogResult is accepted. Any other result shows an error
					// and keeps the previous number.
					if (tuple.Item3.ShowExtendedInputDialog("Укажите номер телефона:", "номер",
						new ExtendedInputDialogSettings { EnablePhone = true, TabTitlePhone = "Номер телефона" })
					is PhoneInputDialogResult phoneNumberInputResult)
					{
						_phoneNumber = phoneNumberInputResult.PhoneNumber;

					}
					else
					{
						tuple.Item3.ShowErrorPopup("Неверный формат телефона.");
					}
					break;
			}
		}

		/// <summary>
		/// Removes the background resend registration first. The HTTP client, semaphore and scope
		/// stay undisposed, unlike in Dispose.
		/// </summary>
		public void Stop()
		{
			OfflineQueueBackgroundSender.Instance.Unregister(_deviceId);

			_subscriptions?.Dispose();
			_state = State.Stopped;

			_logger.Info($"WebKassaCashRegister.Stop :: устройство остановлено | DeviceId={_deviceId}");
		}

		/// <summary>
		/// Досылка ранее отложенных (оффлайн) чеков. Вызывается фоновым отправщиком и
		/// выполняется под тем же локом кассы, что и основные операции.
		/// </summary>
		internal void TrySendPendingRequestsOnly()
		{
			// Blocks until the cashbox is free, so a background resend waits behind a running
			// cheque or report, and they wait behind it.
			_cashboxSemaphore.Wait();
			try
			{
				// Resends through the client under the "BackgroundSender" label. Any exception
				// reaches the background sender after the semaphore is released.
				_httpClient.TrySendPendingRequests("BackgroundSender");
			}
			finally
			{
				_cashboxSemaphore.Release();
			}
		}

		/// <summary>
		/// Checks for changes against the old settings before replacing them. Values read through
		/// _wkSettings change at once, but the host, API key and login are applied only at the next
		/// Start or DoOpenSession through ApplyConnectionSettings.
		/// </summary>
		public void Setup(DeviceSettings newSettings)
		{
			// A null argument throws ArgumentNullException. A settings object of another type
			// fails the cast with InvalidCastException.
			var settings = (CashRegisterSettings)newSettings
				?? throw new ArgumentNullException(nameof(newSettings));

			TryNotifyAboutChangedConnectionSettings(settings);
			_cashRegisterSettings = settings;

			_logger.Info($"WebKassaCashRegister.Setup :: настройки обновлены | DeviceId={_deviceId}");
		}

		/// <summary>
		/// Delegates to Dispose, which unregisters the device and disposes the client, semaphore
		/// and scope.
		/// </summary>
		public void RemoveDevice()
		{
			_logger.Info($"WebKassaCashRegister.RemoveDevice :: удаление устройства | DeviceId={_deviceId}");

			Dispose();
		}

		public CashRegisterResult DoCheque(ChequeTask chequeTask, IViewManager viewManager, IOperationDataContext context, IOperationService operationService)
		{
			_logger.Debug(
				$"WebKassaCashRegister.DoCheque :: вызов метода | DeviceId={_deviceId} ChequeTaskId={chequeTask?.Id}.\n{chequeTask.ToJson()}");

			if (chequeTask is null) throw new ArgumentNullException(nameof(chequeTask));
			// Checked before taking the lock, so cheques are refused until Start has finished
			// successfully.
			if (_state is not State.Running)
			{
				throw new DeviceException($"Устройство не запущено. Текущий статус: {_state}");
			}

			_logger.Info($"WebKassaCashRegister.DoCheque :: начало | ChequeTaskId={chequeTask.Id} CashBoxNo={_cashBoxNo}");

			// The lock covers the shift check, the whole scenario, printing and every local write,
			// and the finally block releases it even on failure.
			_cashboxSemaphore.Wait();
			try
			{
				// Runs first, so an expired shift rejects the cheque before anything is sent. If
				// the X-report cannot be fetched, the cheque still goes ahead.
				EnsureShiftIsNotExpiredForFiscalOperations();
				// Copies the contact chosen on the payment screen into the task. A null or empty
				// value means no contact was chosen.
				chequeTask.OfdEmail = _email;
				chequeTask.OfdPhoneNumber = _phoneNumber;
				// Classify picks one of four flows. Any other value throws
				// ArgumentOutOfRangeException, which the generic catch converts into
				// DeviceException.
				var scenario = ChequeMapper.Classify(chequeTask);
				_logger.Info($"WebKassaCashRegister.DoCheque :: сценарий | ChequeTaskId={chequeTask.Id} Scenario={scenario}");

				return scenario switch
				{
					ChequeTaskScenario.PrepaymentPayment => DoPrepaymentPayment(chequeTask, context),
					ChequeTaskScenario.PrepaymentRefund => DoPrepaymentRefund(chequeTask, context, operationService),
					ChequeTaskScenario.FinalRefund => DoFinalRefund(chequeTask, context, operationService),
					ChequeTaskScenario.FinalPayment => DoFinalPayment(chequeTask, context, operationService),
					_ => throw new ArgumentOutOfRangeException(nameof(scenario), scenario, "Неизвестный сценарий чека."),
				};
			}
			catch (DeviceException ex)
			{
				// A DeviceException already carries a user-facing message, so it is only logged
				// and rethrown as is. Every other exception goes through ToDeviceException.
				_logger.Warn($"WebKassaCashRegister.DoCheque :: отказ | ChequeTaskId={chequeTask.Id} Message={ex.Message}");
				throw;
			}
			catch (Exception ex)
			{
				throw ToDeviceException(ex, nameof(DoCheque));
			}
			finally
			{
				_cashboxSemaphore.Release();
				// Clears the contact after every attempt, successful or not, so the next cheque
				// needs a fresh choice.
				_email = _phoneNumber = string.Empty;
			}
		}

		/// <summary>
		/// Logs the exception with its type, then returns rather than throws a DeviceException that
		/// holds only the message. Callers throw the result.
		/// </summary>
		private DeviceException ToDeviceException(Exception ex, string methodName)
		{
			// Любое непредвиденное исключение превращаем в DeviceException с его сообщением.
			_logger.Error(
				$"WebKassaCashRegister.{methodName} :: ошибка | Type={ex.GetType().FullName} Message={ex.Message}",
				ex);

			return new DeviceException(ex.Message);
		}

		/// <summary>
		/// Needs both the order id and the prepayment id. The external check number is built from
		/// the order number and the prepayment id and is later stored with the operation.
		/// </summary>
		private CashRegisterResult DoPrepaymentPayment(ChequeTask chequeTask, IOperationDataContext context)
		{
			_logger.Trace($"WebKassaCashRegister.DoPrepaymentPayment :: начало | ChequeTaskId={chequeTask.Id}");

			var orderId = ChequeMapper.GetOrderId(chequeTask);
			var prepaymentId = ChequeMapper.GetPrepaymentId(chequeTask);

			if (orderId is null || orderId == Guid.Empty
				|| prepaymentId is null || prepaymentId == Guid.Empty)
			{
				throw new DeviceException("Для чека предоплаты требуется OrderId и PrepaymentId.");
			}

			// Null before Start. BuildRequest receives it as it is.
			using var db = TryOpenDbContext();

			var request = ChequeMapper.BuildRequest(
				chequeTask,
				_logger,
				db,
				flowType: FiscalOperationFlowType.PrepaymentPayment,
				externalCheckNumberOverride: ChequeMapper.BuildPrepaymentExternalCheckNumber(chequeTask.OrderNumber, prepaymentId.Value)
			);

			// Sends before recording. A send failure throws DeviceException and nothing is saved
			// locally.
			var response = SendCheckOrThrow(request);
			// Recorded with the operation, so a later zero-total final payment or refund can reuse
			// this cheque's response when the prepayment already carried the order items.
			var containsOrderItems = ChequeMapper.ContainsOrderItems(chequeTask);

			// Saved with the Queued or Sent state of the response, so
			// HasUndeliveredPrepaymentCheques can later see whether this prepayment reached
			// WebKassa.
			SavePrepaymentOperation(
				chequeTask,
				request,
				response,
				flowType: FiscalOperationFlowType.PrepaymentPayment,
				isRefund: false,
				containsOrderItems: containsOrderItems);

			_logger.Trace(
				$"WebKassaCashRegister.DoPrepaymentPayment :: предоплата сохранена | ExternalCheckNumber={request.ExternalCheckNumber} State={ResolveProcessState(response)} ContainsOrderItems={containsOrderItems}");

			return CompleteCheque(chequeTask, context, request, response);
		}

		/// <summary>
		/// Looks up the unrefunded source prepayment before sending. A refund with no matching
		/// local record throws, and nothing is fiscalized.
		/// </summary>
		private CashRegisterResult DoPrepaymentRefund(ChequeTask chequeTask, IOperationDataContext context, IOperationService operationService)
		{
			_logger.Trace($"WebKassaCashRegister.DoPrepaymentRefund :: начало | ChequeTaskId={chequeTask.Id}");

			// For a storno order, this maps the refund order to the original sale order that holds
			// the prepayment.
			var saleOrderId = ResolveRefundSaleOrderId(chequeTask, operationService);
			var sourcePrepayment = FindUnrefundedPrepaymentForTask(chequeTask, saleOrderId);

			using var db = TryOpenDbContext();

			var request = ChequeMapper.BuildRequest(
				chequeTask,
				_logger,
				db,
				flowType: FiscalOperationFlowType.PrepaymentRefund,
				saleOrderId: saleOrderId);
			var response = SendCheckOrThrow(request);
			// Queued when the client put the cheque into the offline queue, otherwise Sent.
			var state = ResolveProcessState(response);

			SavePrepaymentOperation(
				chequeTask,
				request,
				response,
				FiscalOperationFlowType.PrepaymentRefund,
				isRefund: true,
				stateOverride: state);

			// Only a delivered refund marks the source prepayment as refunded. A queued refund
			// leaves it unrefunded, so it still takes part in later final-payment plans.
			if (sourcePrepayment is not null && state == FiscalOperationProcessState.Sent)
			{
				db?.MarkPrepaymentRefunded(sourcePrepayment.Id, state, response.ToJson());
				_logger.Trace(
					$"WebKassaCashRegister.DoPrepaymentRefund :: исходная предоплата отмечена возвращённой | SourceId={sourcePrepayment.Id} PrepaymentId={sourcePrepayment.PrepaymentId}");
			}

			return CompleteCheque(chequeTask, context, request, response);
		}

		/// <summary>
		/// Closes an order while taking its prepayments into account. Steps run in order: resolve
		/// prepayments, build a plan, then try the shortcuts (nothing fiscal, covered by non-fiscal
		/// prepayments, covered by a full prepayment cheque, already sent or queued), and only then
		/// send or queue a new cheque.
		/// </summary>
		private CashRegisterResult DoFinalPayment(ChequeTask chequeTask, IOperationDataContext context, IOperationService operationService)
		{
			_logger.Trace($"WebKassaCashRegister.DoFinalPayment :: начало | ChequeTaskId={chequeTask.Id}");

			var orderId = ChequeMapper.GetOrderId(chequeTask);
			// An order id is required even when the order has no prepayments, because every later
			// lookup is keyed by it.
			if (orderId is null || orderId == Guid.Empty)
			{
				throw new DeviceException("Для финальной оплаты с предоплатами требуется OrderId.");
			}

			using var db = TryOpenDbContext();

			IOrder order = null;
			// The order is read best effort. A failure is logged, and the resolver runs with a
			// null order and a flag telling it the order was not read.
			try { order = operationService?.TryGetOrderById(orderId.Value); } catch (Exception ex) { _logger.Warn($"WebKassaCashRegister.DoFinalPayment :: не удалось прочитать заказ | OrderId={orderId} Message={ex.Message}"); }
			PrepaymentResolution resolution;
			try
			{
				// Resolver rule violations arrive as InvalidOperationException and are turned into
				// DeviceException with the same message.
				resolution = PrepaymentResolver.Resolve(chequeTask, PrepaymentResolver.FromOrder(order), order is not null, _logger);
			}
			catch (InvalidOperationException ex)
			{
				throw new DeviceException(ex.Message);
			}

			// Without a database both lists are empty, and the orphan check below is skipped, so
			// the plan relies on task data alone.
			var unrefundedPrepayments = db?.GetUnrefundedPrepayments(orderId.Value) ?? [];
			var autoRefunded = db?.GetAutoRefundedPrepaymentsForFinalPayment(orderId.Value) ?? [];
			_logger.Trace(
				$"WebKassaCashRegister.DoFinalPayment :: загружены невозвращённые предоплаты | OrderId={orderId} Count={unrefundedPrepayments.Length}");
			_logger.Trace(
				$"WebKassaCashRegister.DoFinalPayment :: загружены автоматически возвращённые предоплаты | OrderId={orderId} Count={autoRefunded.Length}");

			// Refuses to close when a fiscal prepayment cheque exists for the order with no
			// matching plugin record.
			if (db is not null && PrepaymentResolver.HasOrphanFiscalCache(db, orderId.Value))
			{
				throw new DeviceException(
					"Найден фискальный чек предоплаты без записи в учёте плагина. Закрытие невозможно.");
			}

			FinalPrepaymentPlan plan;
			try
			{
				plan = PrepaymentResolver.BuildFinalPlan(resolution, unrefundedPrepayments, autoRefunded, _logger);
			}
			catch (InvalidOperationException ex)
			{
				throw new DeviceException(ex.Message);
			}

			// No prepayments and only non-fiscal payments means nothing is sent to WebKassa, and a
			// result without a document number is returned.
			if (!plan.HasPrepayments && ChequeMapper.IsNonFiscalOnly(chequeTask))
			{
				return CompleteNonFiscalCheque(chequeTask, nameof(DoFinalPayment));
			}

			// Carries the plan into the request: extra cash and card sums plus the prepayment
			// offset, labelled in the print language.
			var adjustments = new ChequePaymentAdjustments
			{
				AdditionalCashSum = plan.AdditionalCashSum,
				AdditionalCardSum = plan.AdditionalCardSum,
				PrepaymentOffsetSum = plan.OffsetSum,
				PrepaymentText = GetPrepaymentText()
			};

			// A dedicated final external number is used only when prepayments exist. Null leaves
			// numbering to BuildRequest.
			var externalCheckNumber = plan.HasPrepayments
				? ChequeMapper.BuildFinalExternalCheckNumber(chequeTask.OrderNumber, ChequeMapper.GetChequeId(chequeTask))
				: null;
			_logger.Trace(
				$"WebKassaCashRegister.DoFinalPayment :: план закрытия рассчитан | OrderId={orderId} FiscalPrepayments={plan.FiscalPrepayments.Count} " +
				$"Offset={plan.OffsetSum} NonFiscal={plan.NonFiscalPrepaymentSum} Cash={plan.AdditionalCashSum} Card={plan.AdditionalCardSum} ExternalCheckNumber={externalCheckNumber}");

			CheckRequest request;
			try
			{
				request = ChequeMapper.BuildRequest(
					chequeTask,
					_logger,
					db,
					adjustments,
					flowType: FiscalOperationFlowType.FinalPayment,
					externalCheckNumberOverride: externalCheckNumber);
			}
			catch (InvalidOperationException ex)
			{
				throw new DeviceException(ex.Message);
			}

			// Only logs. A mismatch does not stop the cheque here, but SendCheckOrThrow and
			// EnqueueCheckOrThrow run EnsurePaymentsCoverPositions before the cheque leaves.
			WarnOnFinalSumMismatch(plan, request);

			// When non-fiscal prepayments alone paid a zero-total order, no zero cheque is sent.
			if (IsCoveredByNonFiscalPrepayments(chequeTask, plan, request))
			{
				return CompleteNonFiscalCheque(chequeTask, nameof(DoFinalPayment));
			}

			// A zero-total closing after a full prepayment reuses the stored response of that
			// prepayment cheque instead of sending a zero cheque, and printing is skipped.
			var existingCoveringPrepayment = TryGetCoveringPrepaymentResult(plan, request, out var coveringPrepaymentResponse);
			if (existingCoveringPrepayment is not null)
			{
				_logger.Info(
					"WebKassaCashRegister.DoFinalPayment :: заказ фискализирован чеком полной предоплаты, " +
					$"нулевой чек не отправляется | OrderId={orderId} ExternalCheckNumber={existingCoveringPrepayment.ExternalCheckNumber} CheckNumber={coveringPrepaymentResponse.CheckNumber}");
				return CompleteCheque(chequeTask, context, request, coveringPrepaymentResponse, printReceipt: false);
			}

			// A closing cheque already sent or queued for this order is returned as the result
			// instead of being fiscalized a second time.
			var existing = TryGetExistingFinalPayment(db, orderId.Value, chequeTask, request);
			if (existing is not null)
			{
				return CompleteCheque(chequeTask, context, existing.Value.request, existing.Value.response);
			}

			// While a prepayment cheque of this order is still undelivered, the closing cheque is
			// queued behind it, so the closing cheque cannot reach WebKassa before its prepayment.
			var response = HasUndeliveredPrepaymentCheques(db, orderId.Value, plan.FiscalPrepayments)
				? EnqueueCheckOrThrow(request)
				: SendCheckOrThrow(request);
			return CompleteCheque(chequeTask, context, request, response);
		}

		/// <summary>
		/// Проверяет, остались ли недоставленные чеки предоплаты этого заказа. Если да, сначала
		/// один раз досылается очередь; если и после этого чек предоплаты не доставлен, чек
		/// закрытия ставится в очередь за ним, а не отправляется сразу.
		/// </summary>
		private bool HasUndeliveredPrepaymentCheques(
			DbContext db,
			Guid orderId,
			IReadOnlyCollection<PrepaymentFiscalOperation> fiscalPrepayments)
		{
			// Only prepayments with a real id are checked. With no ids or no database, nothing
			// counts as undelivered.
			var prepaymentIds = (fiscalPrepayments ?? [])
				.Where(x => x.PrepaymentId is not null && x.PrepaymentId != Guid.Empty)
				.Select(x => x.PrepaymentId!.Value)
				.ToArray();
			if (db is null || prepaymentIds.Length == 0)
			{
				return false;
			}

			// The result exposes Any and a readable text that is logged as is.
			var undelivered = db.GetUndeliveredPrepaymentCheques(orderId, prepaymentIds);
			if (!undelivered.Any)
			{
				return false;
			}

			_logger.Info(
				$"WebKassaCashRegister.DoFinalPayment :: чек предоплаты не доставлен, досылка очереди перед закрытием | OrderId={orderId} {undelivered}");
			// Resends directly through the client because DoCheque already holds the semaphore.
			// Calling TrySendPendingRequestsOnly here would wait on that same non-reentrant
			// semaphore and never return.
			_httpClient.TrySendPendingRequests("DoFinalPayment");

			// После досылки статус проверяется заново, а не подразумевается доставка.
			undelivered = db.GetUndeliveredPrepaymentCheques(orderId, prepaymentIds);
			if (!undelivered.Any)
			{
				return false;
			}

			_logger.Warn(
				$"WebKassaCashRegister.DoFinalPayment :: чек предоплаты не доставлен, чек закрытия ставится в очередь за ним | OrderId={orderId} {undelivered}");
			return true;
		}

		/// <summary>
		/// Runs the same coverage check as a direct send, then hands the request to the client's
		/// queue under the "SendCheck" label. Only InvalidOperationException is translated here;
		/// other exceptions reach the generic catch in DoCheque.
		/// </summary>
		private CheckResponse EnqueueCheckOrThrow(CheckRequest request)
		{
			try
			{
				ChequeMapper.EnsurePaymentsCoverPositions(request);
				return _httpClient.EnqueueCheck(request, "SendCheck");
			}
			catch (InvalidOperationException ex)
			{
				_logger.Warn(
					$"WebKassaCashRegister.DoFinalPayment :: не удалось поставить чек в очередь | ExternalCheckNumber={request.ExternalCheckNumber} Message={ex.Message}");
				throw new DeviceException(ex.Message);
			}
		}

		/// <summary>
		/// Compares the positions total with the sum of all payments. For example, positions 5000
		/// and payments 4500 log a warning that includes the plan's offset for diagnosis.
		/// </summary>
		private void WarnOnFinalSumMismatch(FinalPrepaymentPlan plan, CheckRequest request)
		{
			var chequeTotal = ChequeMapper.CalculateRequestTotal(request);
			var paymentsTotal = request.Payments.Sum(x => x.Sum);
			if (chequeTotal != paymentsTotal)
			{
				_logger.Warn(
					"WebKassaCashRegister.DoFinalPayment :: итог чека не совпадает с оплатами | " +
					$"ChequeTotal={chequeTotal} Payments={paymentsTotal} Offset={plan.OffsetSum} ExternalCheckNumber={request.ExternalCheckNumber}");
			}
		}

		/// <summary>
		/// Возвращает отправленный чек полной предоплаты, если чек закрытия получился нулевым:
		/// в этом случае нулевой чек не отправляется, а заказ закрывается сохранённым ответом
		/// предоплатного чека. Если сохранённого ответа нет, работает обычная ветка.
		/// </summary>
		private PrepaymentFiscalOperation TryGetCoveringPrepaymentResult(
			FinalPrepaymentPlan plan,
			CheckRequest request,
			out CheckResponse response)
		{
			// Both the positions total and the payments must be exactly zero. Otherwise the normal
			// send path runs.
			response = null;
			if (ChequeMapper.CalculateRequestTotal(request) != 0m || request.Payments.Sum(x => x.Sum) != 0m)
			{
				return null;
			}

			// Takes the last fiscal prepayment that carried the order items. Its cheque already
			// fiscalized the goods, so a zero closing cheque would add nothing.
			var source = plan.FiscalPrepayments.LastOrDefault(x => x.ContainsOrderItems);
			if (source is null)
			{
				return null;
			}

			// A blank or unparsable stored response falls back to sending the zero cheque.
			response = string.IsNullOrWhiteSpace(source.ResponseJson)
				? null
				: source.ResponseJson.FromJson<CheckResponse>();
			if (response is null)
			{
				_logger.Warn(
					"WebKassaCashRegister.DoFinalPayment :: нет ответа WebKassa по чеку полной предоплаты, " +
					$"отправляется нулевой чек | ExternalCheckNumber={source.ExternalCheckNumber}");
				return null;
			}

			// The queued flag comes from the stored process state, so CompleteCheque reports a
			// prepayment that is still queued as queued.
			response.IsQueued = source.ProcessState == FiscalOperationProcessState.Queued;
			return source;
		}

		/// <summary>
		/// Ищет уже отправленный или поставленный в очередь чек закрытия заказа, чтобы не
		/// выбивать его повторно.
		/// </summary>
		private (CheckRequest request, CheckResponse response)? TryGetExistingFinalPayment(
			DbContext db,
			Guid orderId,
			ChequeTask chequeTask,
			CheckRequest request)
		{
			// Sent cheques are checked before queued ones, and the first match wins.
			return TryGetSentFinalPayment(db, orderId, chequeTask, request)
				?? TryGetQueuedFinalPayment(db, orderId, request);
		}

		private (CheckRequest request, CheckResponse response)? TryGetSentFinalPayment(
			DbContext db,
			Guid orderId,
			ChequeTask chequeTask,
			CheckRequest request)
		{
			CheckResponse cached;
			try
			{
				// A failed cache read is logged and treated as no sent cheque, so the flow moves
				// on to the queue lookup and then to a new cheque.
				cached = db?.TryGetSuccessfulFinalPayment(orderId);
			}
			catch (Exception ex)
			{
				_logger.Warn(
					$"WebKassaCashRegister.DoFinalPayment :: не удалось найти отправленный чек в кэше | OrderId={orderId} Message={ex.Message}");
				return null;
			}

			// A cached response without a check number does not count as sent.
			if (cached is null || string.IsNullOrWhiteSpace(cached.CheckNumber))
			{
				return null;
			}

			// A cached response without a total skips the amount check and is reused.
			if (cached.Total is { } cachedTotal)
			{
				var requestTotal = ChequeMapper.CalculateRequestTotal(request);
				var taskSum = ChequeMapper.GetResultSum(chequeTask);
				// The cached total must match either the rebuilt request total or a non-zero task
				// sum. With cached 5000, request 4500 and task 5000, the cheque is reused. With
				// cached 5000, request 4500 and task 0, a new one is built.
				if (cachedTotal != requestTotal && (taskSum == 0m || cachedTotal != taskSum))
				{
					_logger.Warn(
						$"WebKassaCashRegister.DoFinalPayment :: сумма отправленного чека не совпадает с суммой заказа, отправляем новый чек | OrderId={orderId} CachedTotal={cachedTotal} ExpectedTotal={requestTotal} TaskSum={taskSum}");
					return null;
				}
			}

			_logger.Warn(
				$"WebKassaCashRegister.DoFinalPayment :: чек уже отправлен, повторно не отправляем | OrderId={orderId} CheckNumber={cached.CheckNumber}");

			// Pairs the freshly built request with the cached response, so printing and the result
			// use the current task data.
			return (request, cached);
		}

		private (CheckRequest request, CheckResponse response)? TryGetQueuedFinalPayment(
			DbContext db,
			Guid orderId,
			CheckRequest request)
		{
			RequestCache queued;
			try
			{
				queued = db?.TryGetQueuedFinalPayment(orderId);
			}
			catch (Exception ex)
			{
				_logger.Warn(
					$"WebKassaCashRegister.DoFinalPayment :: не удалось найти чек в оффлайн-очереди | OrderId={orderId} Message={ex.Message}");
				return null;
			}

			if (queued is null)
			{
				return null;
			}

			// Rebuilds the queued request from its stored body. The order, cheque, refund,
			// prepayment and flow fields are then restored from the queue row columns.
			var queuedRequest = queued.RequestBodyJson.FromJson<CheckRequest>();
			if (queuedRequest is null)
			{
				_logger.Warn(
					$"WebKassaCashRegister.DoFinalPayment :: не удалось разобрать чек из оффлайн-очереди, отправляем новый | OrderId={orderId} RequestCacheId={queued.Id}");
				return null;
			}
			queuedRequest.OrderId = queued.OrderId;
			queuedRequest.ChequeId = queued.ChequeId;
			queuedRequest.Refund = queued.Refund;
			queuedRequest.PrepaymentId = queued.PrepaymentId;
			queuedRequest.FlowType = queued.FlowType;

			// Only the request totals are compared here. Any difference drops the queued cheque
			// and lets the caller build a new one.
			var queuedTotal = ChequeMapper.CalculateRequestTotal(queuedRequest);
			var requestTotal = ChequeMapper.CalculateRequestTotal(request);
			if (queuedTotal != requestTotal)
			{
				_logger.Warn(
					$"WebKassaCashRegister.DoFinalPayment :: сумма чека из оффлайн-очереди не совпадает с суммой заказа, отправляем новый чек | OrderId={orderId} QueuedTotal={queuedTotal} ExpectedTotal={requestTotal}");
				return null;
			}

			_logger.Warn(
				$"WebKassaCashRegister.DoFinalPayment :: чек уже в оффлайн-очереди, повторно не отправляем | OrderId={orderId} ExternalCheckNumber={queuedRequest.ExternalCheckNumber}");

			// Returns a queued-style response stamped with the time the queue row was created.
			return (queuedRequest, CheckResponse.ForQueuedCheck(queued.CreatedDateTime));
		}

		private CashRegisterResult DoFinalRefund(ChequeTask chequeTask, IOperationDataContext context, IOperationService operationService)
		{
			_logger.Trace($"WebKassaCashRegister.DoFinalRefund :: начало | ChequeTaskId={chequeTask.Id}");

			// A refund of non-fiscal payments only sends nothing.
			if (ChequeMapper.IsNonFiscalOnly(chequeTask))
			{
				return CompleteNonFiscalCheque(chequeTask, nameof(DoFinalRefund));
			}

			// Refunds of storno orders are booked against the original sale order, where the sale
			// and prepayment records live.
			var saleOrderId = ResolveRefundSaleOrderId(chequeTask, operationService);
			// Only logs. Prepayments are refunded by separate tasks and are not part of this
			// refund.
			LogPrepaymentsExcludedFromRefund(chequeTask);

			using var db = TryOpenDbContext();
			// Blocks the refund until the original sale cheque has reached WebKassa. When no sale
			// order is resolved, the task's own order id is used.
			EnsureSaleChequeDelivered(db, saleOrderId ?? ChequeMapper.GetOrderId(chequeTask));
			// Null adjustments mean a plain refund without prepayment offsets.
			var adjustments = BuildFinalRefundAdjustments(chequeTask, db, saleOrderId);

			var request = ChequeMapper.BuildRequest(
				chequeTask,
				_logger,
				db,
				adjustments,
				flowType: FiscalOperationFlowType.FinalRefund,
				saleOrderId: saleOrderId);

			// A zero refund for an order that was closed only by a full prepayment reuses that
			// prepayment's stored response and prints nothing.
			var existingCoveringPrepayment = TryGetCoveringPrepaymentRefundResult(
				db,
				saleOrderId ?? ChequeMapper.GetOrderId(chequeTask),
				request,
				out var coveringPrepaymentResponse);
			if (existingCoveringPrepayment is not null)
			{
				_logger.Info(
					$"WebKassaCashRegister.DoFinalRefund :: заказ закрыт по чеку полной предоплаты, нулевой возврат не отправляется | ExternalCheckNumber={existingCoveringPrepayment.ExternalCheckNumber} CheckNumber={coveringPrepaymentResponse.CheckNumber}");
				return CompleteCheque(chequeTask, context, request, coveringPrepaymentResponse, printReceipt: false);
			}

			// In this flow the refund is always sent directly, never queued.
			var response = SendCheckOrThrow(request);

			return CompleteCheque(chequeTask, context, request, response);
		}

		/// <summary>
		/// Returns quietly when there is no database or order id, when nothing for the sale is
		/// undelivered, or when a delivered sale is already found. Otherwise it resends once if
		/// anything is pending and throws if the sale is still undelivered.
		/// </summary>
		private void EnsureSaleChequeDelivered(DbContext db, Guid? saleOrderId)
		{
			if (db is null || saleOrderId is null || saleOrderId == Guid.Empty)
			{
				return;
			}

			var undelivered = db.GetUndeliveredSaleCheques(saleOrderId.Value);
			if (!undelivered.Any || HasDeliveredSaleCheque(db, saleOrderId.Value))
			{
				return;
			}

			// Сначала досылаем то, что уже лежит в локальной очереди, чтобы чек продажи
			// дошёл раньше возврата.
			if (undelivered.Pending.Length > 0)
			{
				_logger.Info(
					$"WebKassaCashRegister.DoFinalRefund :: чек продажи не доставлен, досылка очереди перед возвратом заказа | SaleOrderId={saleOrderId} {undelivered}");
				_httpClient.TrySendPendingRequests("DoFinalRefund");

				// The status is read again after the resend rather than assumed to be delivered.
				undelivered = db.GetUndeliveredSaleCheques(saleOrderId.Value);
				if (!undelivered.Any || HasDeliveredSaleCheque(db, saleOrderId.Value))
				{
					return;
				}
			}

			_logger.Warn(
				$"WebKassaCashRegister.DoFinalRefund :: чек продажи не доставлен, возврат заказа остановлен | SaleOrderId={saleOrderId} {undelivered}");

			// Pending cheques can still be delivered by later resends, so the refund may succeed
			// on retry. Otherwise the sale cheque needs manual handling.
			if (undelivered.Pending.Length > 0)
			{
				throw new DeviceException(
					"Чек закрытия заказа ещё не доставлен в WebKassa (в оффлайн-очереди). Возврат заказа будет доступен после его доставки.");
			}

			throw new DeviceException(
				"Чек закрытия заказа ещё не доставлен в WebKassa и автоматически отправлен не будет (в DLQ или истёк срок оффлайн-очереди). Требуется разбор техподдержкой.");
		}

		/// <summary>
		/// A sale counts as delivered when FindSourceSale returns a record. The same lookup
		/// supplies the refund base in BuildFinalRefundAdjustments.
		/// </summary>
		private static bool HasDeliveredSaleCheque(DbContext db, Guid saleOrderId)
		{
			return db.FindSourceSale(saleOrderId) is not null;
		}

		/// <summary>
		/// Если возврат получился нулевым, а продажи по заказу нет, возвращает запись чека
		/// полной предоплаты, ответом которого закрывается заказ без отправки нулевого возврата.
		/// </summary>
		private PrepaymentFiscalOperation TryGetCoveringPrepaymentRefundResult(
			DbContext db,
			Guid? orderId,
			CheckRequest request,
			out CheckResponse response)
		{
			response = null;
			if (db is null || orderId is null || orderId == Guid.Empty)
			{
				return null;
			}

			// Both the positions total and the payments of the refund must be exactly zero.
			if (ChequeMapper.CalculateRequestTotal(request) != 0m || request.Payments.Sum(x => x.Sum) != 0m)
			{
				return null;
			}

			// When a real sale cheque exists, the refund is fiscalized against it, so the
			// prepayment response is not reused.
			if (HasDeliveredSaleCheque(db, orderId.Value))
			{
				return null;
			}

			// Prefers the last unrefunded prepayment that carried the order items, and otherwise a
			// covering prepayment that was already refunded.
			var source = (db.GetUnrefundedPrepayments(orderId.Value) ?? [])
					.LastOrDefault(x => x.ContainsOrderItems)
				?? db.GetRefundedCoveringPrepayment(orderId.Value);
			if (source is null || string.IsNullOrWhiteSpace(source.ResponseJson))
			{
				return null;
			}

			response = source.ResponseJson.FromJson<CheckResponse>();
			if (response is null)
			{
				return null;
			}

			response.IsQueued = source.ProcessState == FiscalOperationProcessState.Queued;
			return source;
		}

		/// <summary>
		/// Decides whether a final refund must offset prepayments. The inputs are the prepayment
		/// sum declared in the task, the raw positions total and the payments total. Null means a
		/// plain refund.
		/// </summary>
		private ChequePaymentAdjustments BuildFinalRefundAdjustments(ChequeTask chequeTask, DbContext db, Guid? saleOrderId)
		{
			var prepaymentFactSum = ChequeMapper.GetPrepaymentSum(chequeTask);
			var automaticPrepaymentSum = ChequeMapper.BuildPositions(chequeTask.Sales)
				.Sum(ChequeMapper.CalculatePositionRawTotal);
			var paymentsSum = ChequeMapper.BuildPayments(chequeTask).Sum(x => x.Sum);

			// No declared prepayment, and payments cover the positions. For example, positions
			// 3000, payments 3000 and prepayment 0 return null.
			if (prepaymentFactSum <= 0m && automaticPrepaymentSum <= paymentsSum)
			{
				return null;
			}

			var resolvedSaleOrderId = saleOrderId ?? ChequeMapper.GetOrderId(chequeTask);
			var hasOrderId = db is not null && resolvedSaleOrderId is not null && resolvedSaleOrderId != Guid.Empty;
			// Positions exceed payments but there is no declared prepayment and no order to look
			// one up, so the refund stays plain.
			if (prepaymentFactSum <= 0m && !hasOrderId)
			{
				return null;
			}

			// A declared prepayment cannot be offset without a database and an order id, so the
			// refund is refused.
			if (!hasOrderId)
			{
				throw new DeviceException("Для возврата заказа с предоплатой требуется локальная БД и OrderId исходной продажи.");
			}

			var sourceSale = db.FindSourceSale(resolvedSaleOrderId.Value);
			// Without a declared prepayment, the offset applies only when the original sale used a
			// final external check number.
			if (prepaymentFactSum <= 0m && !ChequeMapper.IsFinalExternalCheckNumber(sourceSale?.ExternalCheckNumber))
			{
				_logger.Debug(
					$"WebKassaCashRegister.DoFinalRefund :: основание не -FINAL, вычет предоплат не применяется | SaleOrderId={resolvedSaleOrderId} ExternalCheckNumber={sourceSale?.ExternalCheckNumber}");
				return null;
			}

			var unrefundedPrepayments = db.GetUnrefundedPrepayments(resolvedSaleOrderId.Value) ?? [];
			var autoRefunded = db.GetAutoRefundedPrepaymentsForFinalPayment(resolvedSaleOrderId.Value) ?? [];
			// The full prepayment was already refunded and no sale exists, so a zero cheque
			// offsets the whole prepayment. For example, prepayment 5000, positions 5000 and
			// payments 0 give offset 5000 and no extra cash or card.
			if (unrefundedPrepayments.Length == 0 && prepaymentFactSum > 0m && prepaymentFactSum == automaticPrepaymentSum
				&& paymentsSum == 0m && sourceSale is null
				&& db.GetRefundedCoveringPrepayment(resolvedSaleOrderId.Value) is not null)
			{
				_logger.Info(
					$"WebKassaCashRegister.DoFinalRefund :: чек полной предоплаты уже возвращён, сторно на 0 ₸ | SaleOrderId={resolvedSaleOrderId} PrepaymentSum={prepaymentFactSum}");
				return new ChequePaymentAdjustments
				{
					PrepaymentOffsetSum = prepaymentFactSum,
					PrepaymentText = GetPrepaymentText(),
				};
			}

			// The base total is read from Data.Total of the stored response. It comes from the
			// sale, or from the covering prepayment when there is no sale.
			var totalSource = sourceSale ?? db.FindCoveringPrepaymentSale(resolvedSaleOrderId.Value);
			var sourceTotal = ChequeMapper.TryReadDecimalFromResponseJson(totalSource?.ResponseJson, new[] { "Data", "Total" });

			// The resolver returns the offset and the extra cash and card sums that are copied
			// into the adjustments below.
			var plan = PrepaymentResolver.BuildFinalRefundPlan(prepaymentFactSum, unrefundedPrepayments, autoRefunded, automaticPrepaymentSum, paymentsSum, sourceTotal, _logger);

			_logger.Trace(
				$"WebKassaCashRegister.DoFinalRefund :: план возврата заказа рассчитан | SaleOrderId={resolvedSaleOrderId} Offset={plan.OffsetSum} NonFiscal={plan.NonFiscalPrepaymentSum} " +
				$"Cash={plan.AdditionalCashSum} Card={plan.AdditionalCardSum} SourceSaleTotal={sourceTotal}");

			return new ChequePaymentAdjustments
			{
				AdditionalCashSum = plan.AdditionalCashSum,
				AdditionalCardSum = plan.AdditionalCardSum,
				PrepaymentOffsetSum = plan.OffsetSum,
				PrepaymentText = GetPrepaymentText(),
			};
		}

		/// <summary>
		/// Name of the default language option, or "kk-ru" when none is marked. Start reads the
		/// same option but falls back to an empty string.
		/// </summary>
		private string GetPrintLanguage() =>
			_wkSettings.Language?.Values?.FirstOrDefault(x => x.IsDefault)?.Name
				?? "kk-ru";

		private string GetPrepaymentText() => new ReceiptLabels(GetPrintLanguage()).Prepayment;

		/// <summary>
		/// Wraps the send in a telemetry operation that is disposed on exit. Success is recorded
		/// for queued and sent responses alike, but only a Sent response is tracked as a
		/// fiscalization.
		/// </summary>
		private CheckResponse SendCheckOrThrow(CheckRequest request)
		{
			using var operation = _telemetry.StartOperation("fiscalization");

			try
			{
				_logger.Trace($"WebKassaCashRegister.SendCheckOrThrow :: отправка | ExternalCheckNumber={request.ExternalCheckNumber} FlowType={request.FlowType} SuppressPrint={request.SuppressPrint}");
				// The coverage check runs inside the try, so its InvalidOperationException is
				// reported like a WebKassa business error.
				ChequeMapper.EnsurePaymentsCoverPositions(request);
				var response = _httpClient.SendCheck(request);
				var state = ResolveProcessState(response);
				_logger.Trace($"WebKassaCashRegister.SendCheckOrThrow :: ответ | ExternalCheckNumber={request.ExternalCheckNumber} State={state} CheckNumber={response?.CheckNumber}");
				operation.SetSuccessStatus();
				if (state == FiscalOperationProcessState.Sent)
				{
					_telemetry.TrackFiscalizationSent();
				}

				return response;
			}
			catch (InvalidOperationException ex)
			{
				// Бизнес-ошибка WebKassa — транслируем в DeviceException, чтобы braratroFront
				// получил нормальный отказ.
				_logger.Warn($"WebKassaCashRegister.DoCheque :: ошибка WebKassa | Message={ex.Message}");
				operation.SetFailedStatus(ex);

				throw new DeviceException(ex.Message);
			}
			catch (Exception ex)
			{
				// Any other exception type is reported as a connection failure and logged with its
				// full details.
				_logger.Error($"WebKassaCashRegister.DoCheque :: ошибка связи | Message={ex.Message}", ex);
				operation.SetFailedStatus(ex);

				throw new DeviceException($"Нет связи с WebKassa: {ex.Message}");
			}
		}

		/// <summary>
		/// True only when non-fiscal prepayments exist, no fiscal ones do, the task has no fiscal
		/// payments, and both the payments and the positions of the built request total zero.
		/// </summary>
		private static bool IsCoveredByNonFiscalPrepayments(ChequeTask chequeTask, FinalPrepaymentPlan plan, CheckRequest request)
		{
			return plan.NonFiscalPrepaymentSum > 0m
				&& plan.FiscalPrepayments.Count == 0
				&& !ChequeMapper.HasFiscalPaymentEntries(chequeTask)
				&& request.Payments.Sum(x => x.Sum) == 0m
				&& ChequeMapper.CalculateRequestTotal(request) == 0m;
		}

		/// <summary>
		/// Returns a result with no document number and empty document info, stamped with local
		/// time in the current culture's format. Nothing is printed or stored in the operation
		/// context.
		/// </summary>
		private CashRegisterResult CompleteNonFiscalCheque(ChequeTask chequeTask, string methodName)
		{
			_logger.Info(
				$"WebKassaCashRegister.{methodName} :: нет фискальных оплат, чек не отправляется | ChequeTaskId={chequeTask.Id} OrderNumber={chequeTask.OrderNumber}");

			return new CashRegisterResult(
				null,
				null,
				null,
				this._cashBoxNo,
				null,
				chequeTask.OrderNumber,
				chequeTask.BillNumber,
				DateTime.Now.ToString(),
				string.Empty);
		}

		/// <summary>
		/// First attaches the fiscal data to the operation, then logs, builds the result and prints
		/// last, so the result is complete before any printing problem can occur.
		/// </summary>
		private CashRegisterResult CompleteCheque(
			ChequeTask chequeTask,
			IOperationDataContext context,
			CheckRequest request,
			CheckResponse response,
			bool printReceipt = true)
		{
			// With a null context, fiscal data are not attached to the operation.
			if (context is not null)
			{
				SaveFiscalDataToContext(context, response);
			}

			// Only the cashbox offline flag is used here, while PrintTicketFormat also honours
			// OfflineMode.
			var isOffline = response.CashboxOfflineMode;

			// Prefers the check number and falls back to the trade operation number. When both are
			// null, the document number is null.
			var documentNumber = response.CheckNumber ?? response.TradeOperationNumber?.ToString();

			// The queued flag is checked before the offline flag, so a queued cheque is logged as
			// queued even in offline mode.
			if (response.IsQueued)
			{
				_logger.Info($"WebKassaCashRegister.DoCheque :: чек в оффлайн-очереди | ExternalCheckNumber={request.ExternalCheckNumber}");
			}
			else if (isOffline)
			{
				_logger.Info($"WebKassaCashRegister.DoCheque :: оффлайн-режим | StartOfflineMode={response.StartOfflineMode} DocumentNumber={documentNumber}");
			}
			else
			{
				_logger.Info($"WebKassaCashRegister.DoCheque :: завершено | CheckNumber={response.CheckNumber} TradeOpNumber={response.TradeOperationNumber} Offline=false");
			}

			var result = BuildCashRegisterResult(chequeTask, response, documentNumber, _cashBoxNo, isOffline);

			// Prints only when the caller asks for it and the request does not suppress printing.
			if (printReceipt && !request.SuppressPrint)
			{
				try
				{
					PrintTicketFormat(response, request, chequeTask);
				}
				catch (Exception ex)
				{
					// Фискализация уже выполнена — ошибка печати не должна превращаться в ошибку чека.
					_logger.Warn($"WebKassaCashRegister.CompleteCheque :: печать не удалась после фискализации | CheckNumber={response.CheckNumber} " +
						$"ExternalCheckNumber={request.ExternalCheckNumber} Message={ex.Message}");
				}
			}
			else
			{
				_logger.Trace($"WebKassaCashRegister.CompleteCheque :: печать пропущена | ExternalCheckNumber={request.ExternalCheckNumber} PrintReceipt={printReceipt} SuppressPrint={request.SuppressPrint}");
			}

			return result;
		}

		/// <summary>
		/// Best-effort: освежает кэш реквизитов печати краткого чека свежим X-отчётом.
		/// Любой сбой глотается и пишется в журнал.
		/// </summary>
		private void TryRefreshReceiptContextFromXReportBestEffort(string reason)
        {
            // The wait and the calls both sit inside the outer try, so every failure, including
            // one while waiting, is only logged at Debug level.
            try
            {
                _cashboxSemaphore.Wait();
                try
                {
                    // The X-report details are merged into the client's receipt cache, which the
                    // short receipt later reads.
                    var xReport = _httpClient.GetXReport();
                    _httpClient.TryMergeReceiptContextFromXReport(xReport);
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

        private void PrintTicketFormat(CheckResponse response, CheckRequest request, ChequeTask chequeTask)
		{
			// The short-template setting overrides the WebKassa print form entirely.
			if (_wkSettings.UseShortReceiptTemplate?.Value ?? false)
			{
				PrintCompactReceipt(response, request, chequeTask);
				return;
			}

			var externalCheckNumber = request?.ExternalCheckNumber;
			var ticketPrintFormat = response?.TicketPrintFormat;
			// Either offline flag counts as offline.
			var isOffline = response?.CashboxOfflineMode == true || response?.OfflineMode == true;

			// Если печатной формы в ответе нет, в онлайн-режиме запрашиваем её с сервера,
			// иначе печатаем краткий чек.
			if (ticketPrintFormat is null || !ticketPrintFormat.Any())
			{
				// Offline cheques never ask the server for a print form, and neither does a
				// request without an external number.
				if (!isOffline && !string.IsNullOrWhiteSpace(externalCheckNumber))
				{
					_logger.Trace($"WebKassaCashRegister.PrintTicketFormat :: TicketPrintFormat пуст, запрашиваем PrintFormat | ExternalCheckNumber={externalCheckNumber}");

					try
					{
						// Both business and connection failures of this fetch are logged and fall
						// through to the short receipt.
						var printFormat = _httpClient.GetTicketPrintFormat(externalCheckNumber, 3);
						ticketPrintFormat = printFormat?.Lines?.Select(l => new CheckResponseTicketPrintFormatItem
						{
							Order = l.Order,
							Type = l.Type,
							Value = l.Value,
							Style = l.Style,
						}).ToList();
					}
					catch (InvalidOperationException ex)
					{
						_logger.Warn($"WebKassaCashRegister.PrintTicketFormat :: PrintFormat не удался (бизнес-ошибка), печатаем краткий чек | {ex.Message}");
					}
					catch (Exception ex)
					{
						_logger.Warn($"WebKassaCashRegister.PrintTicketFormat :: PrintFormat не удался (связь/прочее), печатаем краткий чек | {ex.Message}");
					}
				}

				// Still empty after the fetch, so the short receipt is printed instead.
				if (ticketPrintFormat is null || !ticketPrintFormat.Any())
				{
					_logger.Trace($"WebKassaCashRegister.PrintTicketFormat :: печатной формы WebKassa нет, печатаем краткий чек | ExternalCheckNumber={externalCheckNumber} Offline={isOffline}");

					PrintCompactReceipt(response, request, chequeTask);

					return;
				}
			}

			// Формируем разметку XML для печати документа
			XElement xml = new("doc");
			_logger.Trace("WebKassaCashRegister.DoCheque :: Подготовка к печати ...");

			// Lines are emitted in ascending Order. Any type other than 0 to 3 is skipped.
			foreach (var element in ticketPrintFormat.OrderBy(x => x.Order))
			{
				switch (element.Type)
				{
					case 0: // Text
						// Пример: <f0>текст</f0> - обычный жирный текст.
						// Пример: <f1>текст</f1> - обычный текст.
						if (element.Style == 1)
							xml.Add(new XElement("f1", element.Value));
						else
							xml.Add(new XElement("f0", element.Value));
						break;
					case 2: // QRCode
						xml.Add(new XElement("center",
								new XElement("qrcode", new XAttribute("size", "normal"), new XAttribute("correction", "medium"), element.Value)
							));
						break;
					// Image and base64 lines both become an image element holding the raw value.
					case 1: // Image
					case 3: // Base64
						xml.Add(new XElement("image", element.Value));
						break;
				}
			}

			// Cheque texts from the task are appended after the WebKassa lines.
			ReceiptMarkupHelper.AddChequeTexts(xml, chequeTask);

			PrintDocument(xml);
		}

		/// <summary>
		/// Печать краткого чека, собранного из кэша реквизитов кассы и данных чека.
		/// </summary>
		private void PrintCompactReceipt(CheckResponse response, CheckRequest request, ChequeTask chequeTask)
		{
			// Without a database, an empty receipt context is used, which can leave the builder's
			// incomplete flag set.
			using var db = TryOpenDbContext();
			var cache = db?.GetReceiptContextData(_cashBoxNo) ?? new ReceiptContextData();

			var document = new ShortReceiptBuilder()
				.WithLanguage(GetPrintLanguage())
				.WithCashBoxFallback(_cashBoxNo)
				.WithCashierFallback(chequeTask.CashierName)
				.WithOrderNumber(chequeTask.OrderNumber)
				.WithTableNumber(chequeTask.TableNumber)
				.WithPrintNtinGtin(_wkSettings.UsePrintNtinGtin?.Value ?? true)
				.Build(cache, request, response, out var incomplete);

			// A queued cheque without an external number only produces a warning and is still
			// printed.
			if (response?.IsQueued == true)
			{
				if (string.IsNullOrWhiteSpace(request?.ExternalCheckNumber))
				{
					_logger.Warn("WebKassaCashRegister.PrintCompactReceipt :: чек из оффлайн-очереди без ExternalCheckNumber, на чеке нет ни ФП, ни внешнего номера.");
				}
			}

			// The builder reports missing details through the out flag. The receipt is printed
			// anyway.
			if (incomplete)
			{
				_logger.Warn("WebKassaCashRegister.PrintCompactReceipt :: неполный кэш реквизитов, краткий чек напечатан с отметкой «НЕПОЛНЫЕ РЕКВИЗИТЫ».");
			}

			ReceiptMarkupHelper.AddChequeTexts(document, chequeTask);

			PrintDocument(document);
		}

		/// <summary>
		/// Печать документа на принтере чеков, если он настроен.
		/// </summary>
		private void PrintDocument(XElement document)
		{
			// When no receipt printer is returned, nothing is printed and nothing is logged.
			var printer = _pluginContext.TryGetReceiptChequePrinter(false);

			if (printer is not null)
			{
				_logger.Trace("WebKassaCashRegister.DoCheque :: Идет печать ...");
				_pluginContext.Print(printer, new Brarovo.Front.Api.Data.Print.Document { Markup = document}, true);
				_logger.Trace("WebKassaCashRegister.DoCheque :: Печать выполнена.");
			}
		}

		/// <summary>
		/// Определяет OrderId исходной продажи для возврата по заказу сторно.
		/// </summary>
		private Guid? ResolveRefundSaleOrderId(ChequeTask chequeTask, IOperationService operationService)
		{
			// A missing or empty task order id is returned unchanged. Otherwise the refund order
			// is read best effort, and ResolveSaleOrderId chooses among the task order, the storno
			// source and the group order. When the order cannot be read, both extra ids are null.
			var taskOrderId = ChequeMapper.GetOrderId(chequeTask);
			if (taskOrderId is not null && taskOrderId != Guid.Empty)
			{
				IOrder refundOrder = null;
				if (operationService is not null)
				{
					try
					{
						refundOrder = operationService.TryGetOrderById(taskOrderId.Value);
					}
					catch (Exception ex)
					{
						_logger.Warn($"WebKassaCashRegister.ResolveRefundSaleOrderId :: не удалось прочитать заказ | OrderId={taskOrderId} Message={ex.Message}");
					}
				}

				if (refundOrder is null)
				{
					_logger.Warn($"WebKassaCashRegister.ResolveRefundSaleOrderId :: заказ сторно не найден | OrderId={taskOrderId}");
				}

				var saleOrderId = ChequeMapper.ResolveSaleOrderId(taskOrderId, refundOrder?.StornedOrderId, refundOrder?.GroupOrderId);
				_logger.Info($"WebKassaCashRegister.ResolveRefundSaleOrderId :: исходная продажа | TaskOrderId={taskOrderId} StornedOrderId={refundOrder?.StornedOrderId} GroupOrderId={refundOrder?.GroupOrderId} SaleOrderId={saleOrderId}");

				return saleOrderId;
			}

			return taskOrderId;
		}

		/// <summary>
		/// Prefers the resolved sale order and falls back to the task's order id. Both ids must be
		/// present and non-empty.
		/// </summary>
		private PrepaymentFiscalOperation FindUnrefundedPrepaymentForTask(ChequeTask chequeTask, Guid? saleOrderId)
		{
			var orderId = saleOrderId is not null && saleOrderId != Guid.Empty
				? saleOrderId
				: ChequeMapper.GetOrderId(chequeTask);
			var prepaymentId = ChequeMapper.GetPrepaymentId(chequeTask);

			if (orderId is null || orderId == Guid.Empty
				|| prepaymentId is null || prepaymentId == Guid.Empty)
			{
				throw new DeviceException("Для возврата предоплаты требуется OrderId и PrepaymentId.");
			}

			_logger.Trace($"WebKassaCashRegister.FindUnrefundedPrepaymentForTask :: поиск | OrderId={orderId} PrepaymentId={prepaymentId}");

			// Opens its own short-lived context. Before Start it is null, which is reported as no
			// prepayment found.
			using var db = TryOpenDbContext();
			var result = db?.GetUnrefundedPrepayment(orderId.Value, prepaymentId.Value);
			if (result is null)
			{
				throw new DeviceException(
					$"Для возврата предоплаты не найдена невозвращенная предоплата. OrderId={orderId} PrepaymentId={prepaymentId}");
			}

			_logger.Trace($"WebKassaCashRegister.FindUnrefundedPrepaymentForTask :: найдена | Id={result.Id} State={result.ProcessState} ExternalCheckNumber={result.ExternalCheckNumber}");

			return result;
		}

		/// <summary>
		/// Builds the source record from the task. For a prepayment payment, ResultSum is the
		/// request's cash plus card, for example cash 2000 and card 1000 give 3000. Other flows use
		/// the task's result sum.
		/// </summary>
		private void SavePrepaymentOperation(
			ChequeTask chequeTask,
			CheckRequest request,
			CheckResponse response,
			FiscalOperationFlowType flowType,
			bool isRefund,
			FiscalOperationProcessState? stateOverride = null,
			bool containsOrderItems = false)
		{
			SavePrepaymentOperation(
				new PrepaymentFiscalOperation
				{
					ExternalCheckNumber = request.ExternalCheckNumber,
					OrderId = ChequeMapper.GetOrderId(chequeTask),
					ChequeId = ChequeMapper.GetChequeId(chequeTask),
					PrepaymentId = ChequeMapper.GetPrepaymentId(chequeTask),
					CashSum = SumPayment(request, EnumPaymentType.Cash),
					CardSum = SumPayment(request, EnumPaymentType.Card),
					ResultSum = flowType == FiscalOperationFlowType.PrepaymentPayment
						? SumPayment(request, EnumPaymentType.Cash) + SumPayment(request, EnumPaymentType.Card)
						: ChequeMapper.GetResultSum(chequeTask),
					ContainsOrderItems = containsOrderItems,
				},
				request,
				response,
				flowType,
				isRefund,
				stateOverride);
		}

		private void SavePrepaymentOperation(
			PrepaymentFiscalOperation source,
			CheckRequest request,
			CheckResponse response,
			FiscalOperationFlowType flowType,
			bool isRefund,
			FiscalOperationProcessState? stateOverride = null)
		{
			// Without a source or a database the operation is not recorded, and no error is
			// raised.
			if (source is null)
			{
				return;
			}

			using var db = TryOpenDbContext();
			if (db is null)
			{
				return;
			}

			// An explicit state overrides the one derived from the response.
			var state = stateOverride ?? ResolveProcessState(response);

			_logger.Trace($"WebKassaCashRegister.SavePrepaymentOperation :: сохранение операции | ExternalCheckNumber={request.ExternalCheckNumber} FlowType={flowType} State={state} PrepaymentId={source.PrepaymentId}");

			// A zero ResultSum in the source is replaced by the request's cash plus card. The
			// request JSON is stored without its token, and the response only when one exists.
			db.UpsertPrepaymentFiscalOperation(new PrepaymentFiscalOperation
			{
				ExternalCheckNumber = request.ExternalCheckNumber,
				OrderId = source.OrderId,
				ChequeId = source.ChequeId,
				PrepaymentId = source.PrepaymentId,
				CashSum = SumPayment(request, EnumPaymentType.Cash),
				CardSum = SumPayment(request, EnumPaymentType.Card),
				ResultSum = source.ResultSum == 0m
					? SumPayment(request, EnumPaymentType.Cash) + SumPayment(request, EnumPaymentType.Card)
					: source.ResultSum,
				FlowType = flowType,
				ProcessState = state,
				IsRefund = isRefund,
				ContainsOrderItems = source.ContainsOrderItems,
				RequestBodyJson = GetRequestJsonWithoutToken(request),
				ResponseJson = response is not null ? response.ToJson() : null,
			});
		}

		/// <summary>
		/// Only logs, and only when the task has an order id.
		/// </summary>
		private void LogPrepaymentsExcludedFromRefund(ChequeTask chequeTask)
		{
			var orderId = ChequeMapper.GetOrderId(chequeTask);
			if (orderId is null)
			{
				return;
			}

			_logger.Debug(
				$"WebKassaCashRegister.DoFinalRefund :: предоплаты по OrderId={orderId} в возврат продажи не включаются, braratro возвращает их отдельными операциями.");
		}

		/// <summary>
		/// Any response not flagged as queued, including null, counts as Sent.
		/// </summary>
		private static FiscalOperationProcessState ResolveProcessState(CheckResponse response)
		{
			return response?.IsQueued == true
				? FiscalOperationProcessState.Queued
				: FiscalOperationProcessState.Sent;
		}

		/// <summary>
		/// Payment types are compared as invariant-culture strings of the enum's integer value. A
		/// null request or payment list gives 0.
		/// </summary>
		private static decimal SumPayment(CheckRequest request, EnumPaymentType paymentType)
		{
			var type = ((int)paymentType).ToString(System.Globalization.CultureInfo.InvariantCulture);
			return request?.Payments?.Where(x => x.PaymentType == type).Sum(x => x.Sum) ?? 0m;
		}

		/// <summary>
		/// Clears the token only for serialization and then puts it back, so the stored JSON holds
		/// no token while the request keeps it.
		/// </summary>
		private static string GetRequestJsonWithoutToken(CheckRequest request)
		{
			if (request is null)
			{
				return null;
			}

			var token = request.Token;
			request.Token = null;
			var json = request.ToJson();
			request.Token = token;
			return json;
		}

		/// <summary>
		/// Refuses a fiscal operation only when the X-report shows a shift start more than 24 hours
		/// ago and no close time in the past. For example, a start at 08:00 UTC yesterday checked
		/// at 09:00 UTC today is 25 hours, so it throws. A missing report, an unparsable start or
		/// any X-report error lets the operation proceed.
		/// </summary>
		private void EnsureShiftIsNotExpiredForFiscalOperations()
		{
			ZXReportResponse xReport;
			try
			{
				xReport = this._httpClient.GetXReport();
			}
			catch (Exception ex)
			{
				// Если XReport не получен, фискальную операцию не блокируем.
				_logger.Warn($"WebKassaCashRegister.EnsureShiftIsNotExpiredForFiscalOperations :: не удалось получить XReport, проверка пропущена | Message={ex.Message}");
				return;
			}

			// A blank start time means there is no shift to check.
			if (xReport is null || string.IsNullOrWhiteSpace(xReport.StartOn))
			{
				return;
			}

			// Закрытие смены в прошлом означает, что открытой смены нет.
			if (TryParseWebKassaWallClockToUtc(xReport.CloseOn, out var shiftClosedAt)
				&& shiftClosedAt <= DateTime.UtcNow)
			{
				return;
			}

			// An unparsable start time lets the operation through rather than blocking it.
			if (!TryParseWebKassaWallClockToUtc(xReport.StartOn, out var shiftStartedAt))
			{
				return;
			}

			// Exactly 24 hours is still allowed.
			if (DateTime.UtcNow - shiftStartedAt <= TimeSpan.FromHours(24))
			{
				return;
			}

			_logger.Warn($"WebKassaCashRegister.EnsureShiftIsNotExpiredForFiscalOperations :: смена просрочена | ShiftStart={xReport.StartOn} CashBoxNo={_cashBoxNo}");
			throw new DeviceException(ShiftExpiredMessage);
		}

		/// <summary>
		/// Parses the exact format as an Almaty wall-clock time and converts it to UTC. For
		/// example, 14:30:00 becomes 09:30:00 UTC under the UTC+5 fallback. A blank or mismatched
		/// value returns false.
		/// </summary>
		private static bool TryParseWebKassaWallClockToUtc(string value, out DateTime utc)
		{
			utc = default;
			if (string.IsNullOrWhiteSpace(value))
			{
				return false;
			}

			if (!DateTime.TryParseExact(
					value.Trim(),
					WebKassaDateTimeFormat,
					CultureInfo.InvariantCulture,
					DateTimeStyles.None,
					out var wallClock))
			{
				return false;
			}

			try
			{
				var almatyTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Almaty");
				// ConvertTimeToUtc with an explicit source zone rejects Local and Utc kinds that
				// do not match that zone, so the kind is forced to Unspecified.
				var localTimeInAlmaty = DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified);
				utc = TimeZoneInfo.ConvertTimeToUtc(localTimeInAlmaty, almatyTimeZone);
				return true;
			}
			catch (TimeZoneNotFoundException)
			{
				// FindSystemTimeZoneById throws this when the id is unknown on the system, and the
				// fixed UTC+5 zone is then used.
				utc = TimeZoneInfo.ConvertTimeToUtc(
					DateTime.SpecifyKind(wallClock, DateTimeKind.Unspecified),
					KazakhstanTimeZone);
				return true;
			}
		}

		private void SaveFiscalDataToContext(IOperationDataContext context, Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto.CheckResponse response)
		{
			// An anonymous object limits the stored JSON to these fields.
			var data = new
			{
				IsQueued = response.IsQueued,
				CheckNumber = response.CheckNumber,
				TicketUrl = response.TicketUrl,
				TicketPrintUrl = response.TicketPrintUrl,
				OfflineMode = response.CashboxOfflineMode,
				TradeOperationUrl = response.TradeOperationUrl,
				ShiftNumber = response.ShiftNumber,
				DateTime = response.DateTime,
			};

			context.SetCustomData(data.ToJson());

			_logger.Debug($"WebKassaCashRegister.SaveFiscalDataToContext :: данные сохранены | CheckNumber={response.CheckNumber} Offline={response.CashboxOfflineMode} Queued={response.IsQueued}");
		}

		private static CashRegisterResult BuildCashRegisterResult(
			ChequeTask chequeTask,
			CheckResponse response,
			string documentNumber,
			string cashBoxNo,
			bool isOffline)
		{
			// Online results use the ticket URL, then the trade operation URL, then an empty
			// string. Offline results use a fixed notice.
			var docInfo = !isOffline
				? response.TicketUrl ?? response.TradeOperationUrl ?? string.Empty
				: "Касса работает в автономном режиме; чек отправлен в оффлайн-очередь.";

			int? documentNumberInt = null;
			// Only numbers that fit in an int are kept. For example, "1234" becomes 1234, while a
			// non-numeric or overflowing value stays null.
			if (!string.IsNullOrEmpty(documentNumber) && int.TryParse(documentNumber, out var parsed))
			{
				documentNumberInt = parsed;
			}

			return new CashRegisterResult(
				null,
				null,
				null,
				cashBoxNo,
				documentNumberInt,
				chequeTask.OrderNumber,
				chequeTask.BillNumber,
				DateTime.Now.ToString(),
				docInfo);
		}

		/// <summary>
		/// Minimal result that carries only the cashbox number. Reports, sessions, pay-ins,
		/// pay-outs and unsupported tasks return it.
		/// </summary>
		public CashRegisterResult GetCashRegisterData()
		{
			return new CashRegisterResult(
				null,
				null,
				null,
				_cashBoxNo,
				null,
				null,
				null,
				"",
				"",
				"");
		}

		/// <summary>
		/// Fetches the Z-report under the lock and builds its markup. On any failure it falls back
		/// to the stored report markup. Printing runs in finally, so it is tried on both paths, and
		/// the inner finally releases the lock even if printing throws.
		/// </summary>
		public CashRegisterResult DoZReport(ICafeSession cafeSession, ZReportTask task, IUser cashier, IViewManager viewManager)
		{
			_logger.Info($"WebKassaCashRegister.DoZReport :: начало | CashBoxNo={_cashBoxNo}");
			_cashboxSemaphore.Wait();
			Document document = null;
			try
			{
				var result = _httpClient.GetZReport();

				document = BuildReportMarkup(result, ReportKind.Z);

				_logger.Info($"WebKassaCashRegister.DoZReport :: завершено | CashBoxNo={_cashBoxNo}");
			}
			catch (Exception ex)
			{
				// Сбой WebKassa не должен оставлять кассира без Z-отчёта: печатаем
				// сохранённую разметку отчёта.
				_logger.Warn($"WebKassaCashRegister.DoZReport :: ошибка получения Z-отчёта, используется сохранённая разметка | CashBoxNo={_cashBoxNo} Message={ex.Message}");
				document = _pluginContext.GetReportMarkupById("Z_REPORT", _cashRegisterInfo);
			}
			finally
			{
				try
				{
					var printer = _pluginContext.TryGetReceiptChequePrinter(false);

					if (printer is not null)
					{
						_pluginContext.Print(printer, document, false);
					}
				}
				finally
				{
					_cashboxSemaphore.Release();
				}
			}

			return GetCashRegisterData();
		}

		/// <summary>
		/// Does not take the cashbox lock. The connection check goes to the client, and the shift
		/// data come from the local cache only.
		/// </summary>
		public CashRegisterStatus GetCashRegisterStatus(GetCashRegisterStatusTask task)
		{
			var isConnected = _httpClient.CheckConnection();

			var latestShiftNumber = (int?)null;
			var localSalesCount = (int?)null;

			using var db = TryOpenDbContext();
			if (db is not null)
			{
				try
				{
					// The latest shift is the shift number of the most recently updated cached
					// result for this cashbox.
					latestShiftNumber = db.FiscalResultCacheTable
						.Where(x => x.CashboxUniqueNumber == _cashBoxNo && x.ShiftNumber != null)
						.OrderByDescending(x => x.UpdatedDateTime)
						.Select(x => x.ShiftNumber)
						.FirstOrDefault();

					// Counts the final cached results in that shift. For example, latest shift 12
					// with three final rows in shift 12 gives 3.
					localSalesCount = latestShiftNumber is null
						? null
						: db.FiscalResultCacheTable.Count(x =>
							x.CashboxUniqueNumber == _cashBoxNo &&
							x.IsFinal &&
							x.ShiftNumber == latestShiftNumber.Value);
				}
				catch (Exception ex)
				{
					// best-effort: статус кассы не должно ронять сломанное чтение SQLite.
					_logger.Warn($"WebKassaCashRegister.GetCashRegisterStatus :: ошибка SQLite | Message={ex.Message}");
				}
			}

			// 1 when any shift number was found locally, otherwise 0.
			var sessionStatus = latestShiftNumber.HasValue ? 1 : 0;
			// Restaurant mode is on whenever the host returns a terminals group.
			var restaurantMode = _pluginContext.GetHostTerminalsGroup() is not null;

			return new CashRegisterStatus
			{
				RegisterDateTime = null,
				ErrorCode = null,
				HaveRegisterDateTime = false,
				IsOfdConnected = null,
				SessionStatus = sessionStatus,
				RestaurantMode = restaurantMode,
				OfflineMode = !isConnected,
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
				SalesCount = localSalesCount,
			};
		}

		/// <summary>
		/// Same flow as DoZReport, using the X-report and the X_REPORT fallback markup.
		/// </summary>
		public CashRegisterResult DoXReport(XReportTask task, IUser cashier, IViewManager viewManager)
		{
			_logger.Info($"WebKassaCashRegister.DoXReport :: начало | CashBoxNo={_cashBoxNo}");
			_cashboxSemaphore.Wait();
			Document document = null;
			try
			{
				var result = _httpClient.GetXReport();

				document = BuildReportMarkup(result, ReportKind.X);

				_logger.Info($"WebKassaCashRegister.DoXReport :: завершено | CashBoxNo={_cashBoxNo}");
			}
			catch (Exception ex)
			{
				// Сбой WebKassa не должен оставлять кассира без X-отчёта: печатаем
				// сохранённую разметку отчёта.
				_logger.Warn($"WebKassaCashRegister.DoXReport :: ошибка получения X-отчёта, используется сохранённая разметка | CashBoxNo={_cashBoxNo} Message={ex.Message}");
				document = _pluginContext.GetReportMarkupById("X_REPORT", _cashRegisterInfo);
			}
			finally
			{
				try
				{
					var printer = _pluginContext.TryGetReceiptChequePrinter(false);

					if (printer is not null)
					{
						_pluginContext.Print(printer, document, false);
					}
				}
				finally
				{
					_cashboxSemaphore.Release();
				}
			}

			return GetCashRegisterData();
		}

		/// <summary>
		/// The report language has its own setting with a "ru-RU" default, independent of the
		/// receipt print language.
		/// </summary>
		private Document BuildReportMarkup(ZXReportResponse result, ReportKind kind)
		{
			var reportLanguage = _wkSettings.ReportLanguage?.Values?
				.FirstOrDefault(x => x.IsDefault)?.Name;

			return new Document()
			{
				Markup = new XzReportBuilder()
					.WithLanguage(string.IsNullOrWhiteSpace(reportLanguage) ? "ru-RU" : reportLanguage)
					.WithKind(kind)
					.Build(result)
			};
		}

		/// <summary>
		/// Prints nothing and returns the basic result.
		/// </summary>
		public CashRegisterResult PrintText(PrintTextTask task, IUser cashier, IViewManager viewManager)
		{
			return GetCashRegisterData();
		}

		/// <summary>
		/// Reapplies the connection settings and credentials, so changes made through Setup take
		/// effect when a shift opens. It then refreshes the token, refreshes the receipt cache best
		/// effort and records the shift locally under the lock.
		/// </summary>
		public CashRegisterResult DoOpenSession(OpenSessionTask task, IUser cashier, IViewManager viewManager)
		{
			_logger.Info($"WebKassaCashRegister.DoOpenSession :: начало | CashBoxNo={_cashBoxNo} Cashier={task?.CashierName}");
			_cashboxSemaphore.Wait();
			try
			{
				ApplyConnectionSettings();
				var login = _wkSettings.Login?.Value ?? string.Empty;
				var password = _wkSettings.Password?.Value ?? string.Empty;
				if (string.IsNullOrEmpty(login))
				{
					throw new InvalidOperationException("Логин не задан.");
				}

				if (string.IsNullOrEmpty(password))
				{
					throw new InvalidOperationException("Пароль не задан.");
				}

				// Login and password are checked first, and a missing value is wrapped into
				// DeviceException by the catch below.
				_httpClient.RefreshTokenForSessionOpen(_apiKey, login, password);
				_logger.Info($"WebKassaCashRegister.DoOpenSession :: проверка/обновление токена перед открытием смены выполнена | CashBoxNo={_cashBoxNo}");

				// Освежаем кэш реквизитов печати из X-отчёта; сбой не мешает открытию смены.
				try
				{
					var xReport = _httpClient.GetXReport();
					_httpClient.TryMergeReceiptContextFromXReport(xReport);
				}
				catch (Exception ex)
				{
					_logger.Debug($"WebKassaCashRegister.DoOpenSession :: кэш реквизитов печати из XReport пропущен | {ex.Message}");
				}

				{
					// The inner block disposes the context before the finally block releases the
					// lock.
					using var db = TryOpenDbContext();
					db?.OpenShift(task?.CashierName);
					_logger.Info($"WebKassaCashRegister.DoOpenSession :: завершено | CashBoxNo={_cashBoxNo}");
				}
			}
			catch (Exception ex) when (ex is not DeviceException)
			{
				// A DeviceException passes through unchanged. Anything else, including the
				// missing-credential checks, is logged and wrapped.
				throw ToDeviceException(ex, nameof(DoOpenSession));
			}
			finally
			{
				_cashboxSemaphore.Release();
			}

			return GetCashRegisterData();
		}

		public CashRegisterResult DoPayIn(PayInTask task, IUser cashier, IViewManager viewManager)
		{
			_logger.Info($"WebKassaCashRegister.DoPayIn :: начало | Sum={task.Sum} CashBoxNo={_cashBoxNo}");
			_cashboxSemaphore.Wait();
			try
			{
				// Same shift-age check as for cheques. The task id is passed as text, and a null
				// id throws InvalidOperationException, which is wrapped into DeviceException.
				EnsureShiftIsNotExpiredForFiscalOperations();
				_httpClient.MoneyOperation(EnumMoneyOperationType.PositiveRemittance, task.Sum, task.Id.Value.ToString());
				_logger.Info($"WebKassaCashRegister.DoPayIn :: завершено | Sum={task.Sum}");
			}
			catch (Exception ex) when (ex is not DeviceException)
			{
				throw ToDeviceException(ex, nameof(DoPayIn));
			}
			finally
			{
				_cashboxSemaphore.Release();
			}

			return GetCashRegisterData();
		}

		public CashRegisterResult DoPayOut(PayOutTask task, IUser cashier, IViewManager viewManager)
		{
			_logger.Info($"WebKassaCashRegister.DoPayOut :: начало | Sum={task.Sum} CashBoxNo={_cashBoxNo}");
			_cashboxSemaphore.Wait();
			try
			{
				// Same shift-age check and id handling as DoPayIn, with the paying-out operation
				// type.
				EnsureShiftIsNotExpiredForFiscalOperations();
				_httpClient.MoneyOperation(EnumMoneyOperationType.PayingOut, task.Sum, task.Id.Value.ToString());
				_logger.Info($"WebKassaCashRegister.DoPayOut :: завершено | Sum={task.Sum}");
			}
			catch (Exception ex) when (ex is not DeviceException)
			{
				throw ToDeviceException(ex, nameof(DoPayOut));
			}
			finally
			{
				_cashboxSemaphore.Release();
			}

			return GetCashRegisterData();
		}

		public void OpenDrawer(IUser cashier, IViewManager viewManager)
		{
			// Asks the host for a printer with true, while the printing paths pass false. A
			// missing printer only logs a warning.
			var printer = _pluginContext.TryGetReceiptChequePrinter(true);
			if (printer is null)
			{
				_logger.Warn("WebKassaCashRegister.OpenDrawer :: принтер чеков не настроен, открытие ящика пропущено.");
				return;
			}

			try
			{
				// Failures are logged and never thrown to the caller.
				_pluginContext.OpenCashDrawer(printer);
				_logger.Info("WebKassaCashRegister.OpenDrawer :: команда открытия денежного ящика отправлена принтеру.");
			}
			catch (Exception ex)
			{
				_logger.Error("WebKassaCashRegister.OpenDrawer :: ошибка открытия денежного ящика.", ex);
			}
		}

		/// <summary>
		/// Always reports the drawer as open, because drawer state is not tracked.
		/// </summary>
		public bool IsDrawerOpened() => true;

		public QueryInfoResult GetQueryInfo() => new();

		/// <summary>
		/// Delegates to the HTTP client without taking the cashbox lock.
		/// </summary>
		public FiscalResultCache GetFiscalResultByExternalCheckNumber(string externalCheckNumber)
		{
			return _httpClient.GetFiscalResultByExternalCheckNumber(externalCheckNumber);
		}

		public DirectIoResult DirectIo(DirectIoTask task, IUser cashier, IViewManager viewManager)
		{
			return new DirectIoResult(null, null);
		}

		public CashRegisterResult DoBillCheque(BillTask billTask, IViewManager viewManager)
		{
			// Фискализация чека предоплаты выполняется через DoCheque (PrepaymentPayment).
			return GetCashRegisterData();
		}

		public void CustomerDisplayIdle(TimeSpan timeToIdle)
		{
		}

		public void CustomerDisplayText(CustomerDisplayTextTask task)
		{
		}

		public CashRegisterDriverParameters GetCashRegisterDriverParameters()
		{
			// Font widths derive from font 0, which defaults to 48 columns. 48 gives 24 and 16 for
			// fonts 1 and 2, and integer division truncates, so 42 gives 21 and 14.
			var font0Width = (int)(_cashRegisterSettings.Font0Width.Value ?? 48);
			return new CashRegisterDriverParameters
			{
				CanPrintText = true,
				CanPrintBarcode = true,
				CanPrintLogo = true,
				CanPrintQRCode = true,
				CanUseFontSizes = true,
				Font0Width = font0Width,
				Font1Width = font0Width / 2,
				Font2Width = font0Width / 3,
				IsCancellationSupported = false,
				ZeroCashOnClose = true,
				SupportsPayInAfterSessionClose = false,
				IsBillTaskSupported = false,
				NeedToCheckBillNumber = false,
				IsRegisterStatusSupported = true,
				PrintNonFiscalPrepayCheque = true,
				PrintDetailedChequeWithPrepay = true,
				IsCustomDuplicateCheckSupported = false,
			};
		}

		private void ApplyConnectionSettings()
		{
			// Resolves the base URL and API key from the Host setting, defaulting to true, and
			// passes the URL to the client. This must run before authorization.
			var connection = WebKassaConnection.Resolve(_wkSettings.Host?.Value ?? true);
			_apiKey = connection.ApiKey;
			_httpClient.SetBaseUrl(connection.BaseUrl);
		}

		/// <summary>
		/// Warns only while the register has a cafe session. Settings are compared by their JSON
		/// text, so any difference, not only in connection fields, triggers the notice. Failures
		/// are logged and never block Setup.
		/// </summary>
		private void TryNotifyAboutChangedConnectionSettings(CashRegisterSettings newSettings)
		{
			try
			{
				var cashRegisterInfo = _cashRegisterInfo;
				var cafeSession = _pluginContext.TryGetCafeSessionByCashRegister(cashRegisterInfo);

				if (cafeSession is null)
				{
					return;
				}

				if (string.Equals(
						_cashRegisterSettings.Settings.ToJson(),
						newSettings.Settings.ToJson(),
						StringComparison.Ordinal))
				{
					return;
				}

				_logger.Info($"WebKassaCashRegister.Setup :: настройки подключения изменены при открытой смене | DeviceId={_deviceId}");

				_pluginContext.AddNotificationMessage(
					PluginResources.CloseShiftToChangeConnectionSettings,
					cashRegisterInfo.FriendlyName);
			}
			catch (Exception ex)
			{
				_logger.Warn($"WebKassaCashRegister.Setup :: не удалось показать нотификацию о закрытии смены | DeviceId={_deviceId} Message={ex.Message}");
			}
		}

		public void Dispose()
		{
			// Unregisters from the background sender before disposing the semaphore and client
			// that its callback uses.
			OfflineQueueBackgroundSender.Instance.Unregister(_deviceId);

			_httpClient?.Dispose();
			_cashboxSemaphore?.Dispose();
			_scope?.Dispose();

			_logger?.Info($"WebKassaCashRegister.Dispose :: ресурсы освобождены | DeviceId={_deviceId}");
		}
	}
}
