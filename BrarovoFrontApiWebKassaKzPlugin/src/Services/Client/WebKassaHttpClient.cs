/*
 * Sends requests to the WebKassa API over a shared HttpClient and keeps a per-cashbox local
 * database of fiscal results, connection outages and a queue of requests that failed for network
 * reasons. Public calls such as SendCheck or MoneyOperation fill in the stored token and cashbox
 * number and go through SendAuthRequestInternal. That method refreshes a day-old token, sends
 * once, tries alternative domains on error 505 and re-authorizes once on error 2. On a connection
 * failure it hands the request to the queue and returns an offline-style answer.
 * TrySendPendingRequests later replays the queue oldest first under a lock, holds final-payment
 * checks until their prepayments are delivered, and moves repeatedly failing requests to a
 * dead-letter table. Authorization has to succeed before other calls, because it stores the API
 * key, credentials and token they read, and SetCashbox has to run before anything that uses the
 * database.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.CircuitBreaker;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using LinqToDB;
using Polly.Timeout;
using Polly.Wrap;
using Brarovo.Front.Api.WebKassaKzPlugin.Helpers;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Resources;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Telemetry;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Client
{
    internal partial class WebKassaHttpClient : IDisposable
    {
        /// <summary>
        /// Deferral budget for queued requests that fail with a non-retriable error code. The
        /// stored count goes from 0 to 1 on the first failure, and 1 is not above 1, so the request
        /// is deferred. On the next failure the count becomes 2, which is above 1, so the request
        /// moves to the dead-letter table.
        /// </summary>
        private const int MaxNonRetriableRetryCount = 1;
        /// <summary>
        /// Length limit for service text that ToDisplayText puts into user-facing exception
        /// messages. Longer text is cut to this many characters and an ellipsis is added.
        /// </summary>
        private const int MaxDisplayedResponseLength = 200;
        /// <summary>
        /// Token age at which EnsureTokenFreshBySchedule re-authorizes before the next request. The
        /// age is measured from _tokenReceivedUtc, which AuthorizeInternal sets only after a
        /// successful authorization.
        /// </summary>
        private static readonly TimeSpan ScheduledTokenRefreshInterval = TimeSpan.FromHours(24);
        /// <summary>Вторая +Authorize в окне открытия смены (склейка после запуска плагина WebKassa).</summary>
        private static readonly TimeSpan SessionOpenRefreshCoalesceWindow = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Its BaseAddress is the root that BuildRequestUri resolves every relative URL against.
        /// Dispose disposes this client, so the instance passed to the constructor belongs to this
        /// object from then on.
        /// </summary>
        private readonly HttpClient _client;
        private readonly IPluginLogger _logger;
        /// <summary>
        /// Optional. Every use goes through ?., so a null telemetry service only turns off the
        /// count of delivered fiscal requests.
        /// </summary>
        private readonly ITelemetryService _telemetry;
        /// <summary>
        /// Dispose cancels this source to stop the background resend task. It is disposed only
        /// after the wait on that task.
        /// </summary>
        private readonly CancellationTokenSource _resendCancellation;
        /// <summary>
        /// Task returned by ResendPendingMessagesLoopAsync in the constructor. Dispose waits on it
        /// for at most two seconds.
        /// </summary>
        private readonly Task _resendTask;
        /// <summary>
        /// Lets Dispose run its body only once, so a second call does not dispose the client or the
        /// token source again.
        /// </summary>
        private bool _isDisposed;

        // База данных
        private readonly IWebKassaDbContextFactory _dbContextFactory;
        /// <summary>
        /// Last alternative domain that gave an answer without errors, set by PersistActiveUrl.
        /// BuildRequestUri uses it only when a call passes no explicit base address and no override
        /// is set, so it keeps applying to later requests.
        /// </summary>
        private string _activeBaseUrl;
        /// <summary>
        /// Set by SetBaseUrl, trimmed, and null when blank. It takes precedence over _activeBaseUrl
        /// but not over a base address passed explicitly for one attempt.
        /// </summary>
        private string _baseUrlOverride;
        /// <summary>
        /// Null means the 15-second default in all three senders. The timeout applies to each HTTP
        /// attempt, not to a whole call.
        /// </summary>
        private int? _requestTimeoutSeconds;
        /// <summary>
        /// Goes into every request body and is also the key for opening the per-cashbox database.
        /// While it is empty, every local-cache, queue and outage method returns early.
        /// </summary>
        private string _cashBoxNo;
        /// <summary>
        /// Token from the last successful Authorize. It is copied into request bodies when they are
        /// built, and UpdateTokenInJson writes it into queued JSON before replay.
        /// </summary>
        private string _token;
        /// <summary>
        /// Stored only after a successful Authorize, together with the login and password.
        /// ReauthorizeAndRetry and the 24-hour refresh can then run Authorize again without the
        /// caller.
        /// </summary>
        private string _apiKey;
        private string _login;
        private string _password;
        /// <summary>
        /// UTC time of the last successful authorization. The default value means none has happened
        /// yet, which turns off both the scheduled refresh and the session-open coalescing.
        /// </summary>
        private DateTime _tokenReceivedUtc;
        /// <summary>
        /// Makes queue flushes run one at a time, so two callers cannot replay the same pending
        /// rows at once.
        /// </summary>
        private readonly object _queueLock = new object();
        /// <summary>
        /// Guards the writes to _activeBaseUrl and _emergencyUrls in PersistActiveUrl.
        /// </summary>
        private readonly object _emergencyUrlsLock = new object();
        /// <summary>
        /// Sent as the Accept-Language header. It keeps this raw initial value until SetLanguage
        /// maps it.
        /// </summary>
        private string _language = "kk-KZ";
        /// <summary>
        /// Every alternative domain that gave an error-free answer at least once, each listed once,
        /// in the order of success.
        /// </summary>
        private readonly List<string> _emergencyUrls = new List<string>();
        /// <summary>
        /// Holds the order, cheque, refund, prepayment and flow-type values that
        /// ExtractRequestMetadata copies from a CheckRequest. For any other request type all values
        /// stay at their defaults: nulls and false.
        /// </summary>
        private sealed class RequestMetadata
        {
            public Guid? OrderId { get; set; }
            public Guid? ChequeId { get; set; }
            public bool Refund { get; set; }
            /// <summary>Предоплата, если запрос относится к операции предоплаты.</summary>
            public Guid? PrepaymentId { get; set; }
            /// <summary>Тип операции чека из заголовка.</summary>
            public FiscalOperationFlowType? FlowType { get; set; }
        }

        /// <summary>
        /// Both the HTTP client and the logger must be non-null; telemetry and the database factory
        /// are optional. The constructor calls ResendPendingMessagesLoopAsync right away and keeps
        /// its task so that Dispose can cancel and await it.
        /// </summary>
        public WebKassaHttpClient(
            HttpClient client,
            IPluginLogger logger,
            ITelemetryService telemetry = null,
            IWebKassaDbContextFactory dbContextFactory = null)
        {
            // The logger is required. Without a database factory, the local cache and
            // connection-log methods return early.
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _telemetry = telemetry;
            _dbContextFactory = dbContextFactory;
            // Created before the loop starts, so the loop receives a live cancellation token that
            // Dispose can signal later.
            _resendCancellation = new CancellationTokenSource();

            // Запуск фоновой задачи при ИНИЦИАЛИЗАЦИИ объекта
            _resendTask = ResendPendingMessagesLoopAsync(_resendCancellation.Token);

            // Logs the client's BaseAddress. If the caller set none, every later request fails in
            // BuildRequestUri before any network activity.
            _logger.Info($"WebKassaHttpClient :: Соедниение с '{_client.BaseAddress}'");
        }

        /// <summary>
        /// Public authorization entry point. If AuthorizeInternal throws, the exception reaches the
        /// caller and the previously stored key, credentials and token stay as they were.
        /// </summary>
        public void Authorization(string apiKey, string login, string password)
        {
            _logger.Debug("WebKassaHttpClient.Authorization :: запущен.");
            AuthorizeInternal(apiKey, login, password);
            _logger.Debug("WebKassaHttpClient.Authorization :: выполнен.");
        }

        /// <summary>
        /// Обновляет токен перед RegisterCashier после запуска плагина WebKassa.
        /// Если Authorize уже был с теми же учётными данными менее чем за <see cref="SessionOpenRefreshCoalesceWindow"/>,
        /// второй вызов не выполняется.
        /// </summary>
        public void RefreshTokenForSessionOpen(string apiKey, string login, string password)
        {
            // Coalescing applies only when all three values exactly match the stored ones, using
            // an ordinal, case-sensitive comparison. Any difference falls through to a full
            // Authorize, and so does the first call, when the stored values are still null.
            if (string.Equals(apiKey, _apiKey, StringComparison.Ordinal)
                && string.Equals(login, _login, StringComparison.Ordinal)
                && string.Equals(password, _password, StringComparison.Ordinal))
            {
                // Read once into a local, so the window check and the logged age use the same
                // timestamp.
                var receivedUtc = _tokenReceivedUtc;
                // Example: a token received 10 minutes ago is inside the 30-minute window, so the
                // method returns without a request. At 40 minutes old, or with no token at all, a
                // new Authorize runs.
                if (!string.IsNullOrWhiteSpace(_token)
                    && receivedUtc != default
                    && (DateTime.UtcNow - receivedUtc) < SessionOpenRefreshCoalesceWindow)
                {
                    _logger.Info(
                        "WebKassaHttpClient.RefreshTokenForSessionOpen :: повторная авторизация не нужна, токен недавно обновлён | " +
                        $"AgeSeconds={(DateTime.UtcNow - receivedUtc).TotalSeconds:F0}");
                    return;
                }
            }

            AuthorizeInternal(apiKey, login, password);
        }

        /// <summary>
        /// Sends the stored token through the full pipeline, with re-authorization, alternative
        /// domains and queueing, and returns the cashbox list.
        /// </summary>
        public CashboxesResponse GetCashboxes(string cashBoxNo)
        {
            var requestCashboxList = new CashboxesRequest
            {
                Token = _token
            };

            var responseCashboxList = SendAuthRequest<CashboxesRequest, CashboxesResponse>(requestCashboxList, "api/v4/Cashboxes");
            // A missing list and an empty list both raise ArgumentNullException with an empty
            // parameter name; only the messages differ. A null Data has already been rejected
            // inside SendAuthRequestInternal.
            if (responseCashboxList.Data.List == null)
                throw new ArgumentNullException("", "В ответе от сервиса отсутствует список касс");
            if (!responseCashboxList.Data.List.Any())
                throw new ArgumentNullException("", "В ответе от сервиса список касс пуст");

            return responseCashboxList.Data;
        }

        /// <summary>
        /// Only stores the number; nothing is sent, so an unknown number shows up later as a
        /// service error. It also changes which local database every later cache, queue and outage
        /// call opens.
        /// </summary>
        public void SetCashbox(string cashBoxNo)
        {
            _cashBoxNo = cashBoxNo;
        }

        /// <summary>
        /// Итоговый ответ на чек по внешнему номеру (UUID корреляции).
        /// Не зависит от текущей кассы в клиенте — нужна при повторном Registr во время оффлайна после задержки.
        /// </summary>
        public FiscalResultCache GetFiscalResultByExternalCheckNumber(string externalCheckNumber)
        {
            // Returns null without a query when the number is blank, no database factory was
            // given, or no cashbox is set. The local database is chosen by _cashBoxNo, even though
            // the lookup does not filter on the cashbox.
            if (string.IsNullOrWhiteSpace(externalCheckNumber) || _dbContextFactory == null
                || string.IsNullOrWhiteSpace(_cashBoxNo))
                return null;

            using (var db = _dbContextFactory.Create(_cashBoxNo))
            {
                // The factory may return null, and the result is then null. Otherwise the query
                // returns the first row with this external check number, or null.
                return db?.FiscalResultCacheTable.FirstOrDefault(x => x.ExternalCheckNumber == externalCheckNumber);
            }
        }

        public void SetBaseUrl(string baseUrl)
        {
            _logger.Info("SetBaseUrl :: Установлен URL '" + baseUrl + "'");
            // A blank value clears the override, so BuildRequestUri falls back to the last working
            // alternative domain or to the client's BaseAddress.
            _baseUrlOverride = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim();
        }

        public void SetLanguage(string language)
        {
            // Blank input gives "ru-RU". The four listed codes map to "ru-RU" or "en-US", and any
            // other value passes through trimmed, so " en-US " becomes "en-US". The result goes
            // into Accept-Language on each POST.
            _language = string.IsNullOrWhiteSpace(language)
                ? "ru-RU"
                : language.Trim() switch
                {
                    "kk-ru" => "ru-RU",
                    "kk-en" => "en-US",
                    "kk-KZ" => "ru-RU",
                    "kz-KZ" => "ru-RU",
                    var value => value,
                };
        }

        public void SetRequestTimeoutSeconds(int? seconds)
        {
            // Null restores the 15-second default. The value applies to each single attempt, so a
            // call that re-authorizes and tries alternative domains can take several timeouts in
            // total.
            _requestTimeoutSeconds = seconds;
        }

        /// <summary>
        /// If the network fails and the request is queued, the pipeline returns a synthetic offline
        /// answer from BuildQueuedMoneyOperationResponse instead of throwing. The caller then gets
        /// Sum and a timestamp but no fiscal data.
        /// </summary>
        public MoneyOperationResponse MoneyOperation(EnumMoneyOperationType operationType, decimal sum, string externalChequeNumber)
        {
            var request = new MoneyOperationRequest
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo,
                OperationType = operationType,
                Sum = sum,
                ExternalCheckNumber = externalChequeNumber
            };

            var response = SendAuthRequest<MoneyOperationRequest, MoneyOperationResponse>(request, "api/v4/MoneyOperation");
            return response.Data;
        }

        public bool CheckConnection()
        {
            var request = new CashBoxClientInfoRequest
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo
            };

            // Makes a single attempt: no re-authorization, no alternative domains and no queueing.
            // Any exception, whether from the network, the service or the 24-hour token refresh
            // that runs first, turns into false.
            try
            {
                SendAuthRequestInternal<CashBoxClientInfoRequest, CashBoxClientInfoResponse>(
                    request,
                    "api-portal/v4/cashbox/client-info",
                    null,
                    null,
                    allowReauthorization: false,
                    allowAlternativeDomains: false,
                    callerName: "CheckConnection",
                    processQueue: false,
                    enqueueOnConnectionFailure: false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Суточный x-отчет
        /// </summary>
        public ZXReportResponse GetXReport()
        {
            // The X report uses the stored token and cashbox. Callers can pass the result to
            // TryMergeReceiptContextFromXReport to update the local receipt context.
            var request = new ZXReportRequest()
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo
            };

            var response = SendAuthRequest<ZXReportRequest, ZXReportResponse>(request, "api/v4/XReport");
            return response.Data;
        }

        /// <summary>
        /// Суточный z-отчет
        /// </summary>
        public ZXReportResponse GetZReport()
        {
            // The Z report is built like the X report and differs only in its endpoint.
            var request = new ZXReportRequest()
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo
            };

            var response = SendAuthRequest<ZXReportRequest, ZXReportResponse>(request, "api/v4/ZReport");
            return response.Data;
        }

        /// <summary>
        /// Чек
        /// </summary>
        public CheckResponse SendCheck(CheckRequest request)
        {
            // The caller's object is changed: Token and CashboxUniqueNumber are overwritten before
            // sending. On a network failure this same object is what gets queued.
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            request.Token = _token;
            request.CashboxUniqueNumber = _cashBoxNo;
            
            // On a successful answer the result is also written to the local fiscal-result cache
            // and the receipt context. If the check was queued after a network failure, Data is a
            // placeholder from CheckResponse.ForQueuedCheck and carries no fiscal number.
            var response = SendAuthRequest<CheckRequest, CheckResponse>(request, "api/v4/check");
            return response.Data;
        }

        /// <summary>
        /// Печать чека в формате WebKassa
        /// api/v4/Ticket/PrintFormat
        /// </summary>
        public TicketPrintFormatResponse GetTicketPrintFormat(string externalCheckNumber, int paperKind = 3)
        {
            // Rejects a blank external number before any network call. paperKind is passed through
            // unchecked, with 3 as the default.
            if (string.IsNullOrWhiteSpace(externalCheckNumber))
                throw new ArgumentNullException(nameof(externalCheckNumber));

            var request = new TicketPrintFormatRequest()
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo,
                ExternalCheckNumber = externalCheckNumber,
                PaperKind = paperKind
            };

            var response = SendAuthRequest<TicketPrintFormatRequest, TicketPrintFormatResponse>(request, "api/v4/Ticket/PrintFormat");
            return response.Data;
        }

        /// <summary>
        /// Пред-просмотр чека
        /// {API_URL}/api-history/v4/Ticket/GetTicketGroupUrl?ExternalLinkId={externalLinkId}
        /// externalLinkId = Data.TicketUrl
        /// </summary>
        public TicketGroupUrlResponse GetTicketGroupUrl(string externalLinkId)
        {
            if (string.IsNullOrWhiteSpace(externalLinkId))
                throw new ArgumentNullException(nameof(externalLinkId));

            // Escaping keeps characters such as '&' or '=' in the link id from breaking the query
            // string.
            var escaped = Uri.EscapeDataString(externalLinkId);
            var url = $"api-history/v4/Ticket/GetTicketGroupUrl?ExternalLinkId={escaped}";

            // Goes through the GET path, which sends no Accept-Language header and does no
            // re-authorization, alternative domains or queueing.
            var response = SendGetRequest<TicketGroupUrlResponse>(url, "GetTicketGroupUrl");
            return response.Data;
        }

        /// <summary>
        /// Wrapper that turns on re-authorization and alternative domains and leaves queueing on by
        /// default. CallerMemberName fills callerName with the calling method's name, which then
        /// labels every log line for the request.
        /// </summary>
        private BaseResponse<TResponse> SendAuthRequest<TRequest, TResponse>(
            TRequest requestBody,
            string url,
            string baseAddress = null,
            string apiKey = null,
            [CallerMemberName] string callerName = null)
            where TRequest : class, new()
            where TResponse : class, new()
        {
            return SendAuthRequestInternal<TRequest, TResponse>(
                requestBody,
                url,
                baseAddress,
                apiKey,
                allowReauthorization: true,
                allowAlternativeDomains: true,
                callerName: callerName);
        }

        /// <summary>
        /// Сетевой запрос с ключом кэша в body: при обрыве сети запрос уходит в очередь MessagesCache,
        /// плагин возвращает ответ как в оффлайн-режиме и повторяет отправку при следующем запросе или таймере.
        /// </summary>
        private BaseResponse<TResponse> SendAuthRequestInternal<TRequest, TResponse>(
            TRequest requestBody,
            string url,
            string baseAddress,
            string apiKey,
            bool allowReauthorization,
            bool allowAlternativeDomains,
            string callerName,
            bool processQueue = true,
            bool enqueueOnConnectionFailure = true)
            where TRequest : class, new()
            where TResponse : class, new()
        {
            var requestName = callerName ?? "Unknown";

            // May re-authorize and replace _token before the send when the stored token is more
            // than 24 hours old. This check is skipped for the Authorize URL itself.
            EnsureTokenFreshBySchedule(url, requestName);

            _logger.Debug(
                $"SendAuthRequest.{requestName} :: начало | Url={url} " +
                $"CorrelationId={GetCorrelationId(requestBody) ?? "n/a"} " +
                $"AllowReauth={allowReauthorization} AllowAltDomains={allowAlternativeDomains} " +
                $"ProcessQueue={processQueue} EnqueueOnFailure={enqueueOnConnectionFailure}");

            RequestResult<TResponse> responseResult;
            try
            {
                // Returns the parsed envelope together with the alternative-domain header, or
                // throws. Only connection failures (network errors and timeouts) are caught below;
                // any other exception reaches the caller.
                responseResult = SendRequestOnce<TRequest, TResponse>(requestBody, url, baseAddress, apiKey, callerName);
            }
            catch (Exception ex) when (IsConnectionFailure(ex))
            {
                // Records the start of an outage before deciding whether to queue. An outage that
                // is already open is not recorded again.
                RecordConnectionLost(callerName, ex);
                // When the caller has turned queueing off (Authorize, the connection probe, the
                // resend after re-authorization), the && short-circuits and
                // TryEnqueueFailedRequest is not called at all.
                var cached = enqueueOnConnectionFailure
                    && TryEnqueueFailedRequest(requestBody, url, callerName);

                if (cached)
                {
                    // Only checks and money operations get a synthetic answer. The request type,
                    // the response type and the URL text must all match. Any other request type
                    // rethrows below, even after being handed to the queue.
                    if (requestBody is CheckRequest &&
                        typeof(TResponse) == typeof(CheckResponse) &&
                        url != null &&
                        url.IndexOf("check", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Local time is passed on, so the placeholder's timestamp matches the
                        // moment the check was queued.
                        var queued = CheckResponse.ForQueuedCheck(DateTime.Now);
                        _logger.Info(
                            $"SendAuthRequest.{requestName} :: чек в очереди, возврат оффлайн-подобного ответа | " +
                            $"ExternalCheckNumber={GetCorrelationId(requestBody)}");
                        return new BaseResponse<TResponse>
                        {
                            Data = queued as TResponse
                        };
                    }

                    if (requestBody is MoneyOperationRequest moneyRequest &&
                        typeof(TResponse) == typeof(MoneyOperationResponse) &&
                        url != null &&
                        url.IndexOf("MoneyOperation", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var queued = BuildQueuedMoneyOperationResponse(moneyRequest);
                        _logger.Info(
                            $"SendAuthRequest.{requestName} :: внесение/изъятие в очереди, возврат оффлайн-подобного ответа | " +
                            $"ExternalCheckNumber={GetCorrelationId(requestBody)}");
                        return new BaseResponse<TResponse>
                        {
                            Data = queued as TResponse
                        };
                    }
                }

                // A bare throw keeps the original exception and stack trace, so callers can still
                // tell that the connection failed.
                throw;
            }

            // The body was not empty and looked like JSON, but it parsed to nothing.
            if (responseResult.ResponseData == null)
            {
                throw new InvalidOperationException("Ответ от сервера не распознан.");
            }

            // Error 505 in Errors leads to the domains listed in this response's
            // AlternativeDomainNames header. If alternative domains are turned off, as for the
            // connection probe, the error is thrown as a WebKassaException.
            if (HasErrorCode<TResponse>(responseResult.ResponseData, 505))
            {
                if (!allowAlternativeDomains)
                {
                    throw CreateWebKassaException(responseResult.ResponseData);
                }

                // The domains come from the AlternativeDomainNames header of this same response.
                // Their answer goes through the checks and the local save below.
                responseResult = new RequestResult<TResponse>(SendUsingAlternativeDomains<TRequest, TResponse>(
                    requestBody,
                    url,
                    responseResult.AlternativeDomains,
                    apiKey,
                    allowReauthorization,
                    callerName), null);
            }

            // Error 2 means the token has expired and gets one re-authorization and resend. Where
            // that is not allowed (Authorize itself, the probe, the resend after re-authorization)
            // it is thrown instead, which stops any recursion.
            if (HasErrorCode<TResponse>(responseResult.ResponseData, 2))
            {
                if (!allowReauthorization)
                {
                    throw CreateWebKassaException(responseResult.ResponseData);
                }

                return ReauthorizeAndRetry<TRequest, TResponse>(
                    requestBody,
                    url,
                    baseAddress,
                    apiKey,
                    allowAlternativeDomains,
                    callerName);
            }

            // Any remaining error is thrown; only the first one's code and text reach the message.
            if (HasErrors(responseResult.ResponseData))
            {
                throw CreateWebKassaException(responseResult.ResponseData);
            }

            // Even an envelope without errors is rejected when Data is missing, so callers can
            // read .Data without a null check.
            if (responseResult.ResponseData?.Data == null)
                throw new ArgumentNullException("", "В ответе от сервиса WebKassa пришел пустой ответ");

            // For checks, the local save is best effort. Failures are only logged, so the caller
            // still gets the fiscal answer even if the database write fails.
            if (requestBody is CheckRequest checkReq &&
                responseResult.ResponseData.Data is CheckResponse checkResp &&
                url != null && url.IndexOf("check", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    TrySaveImmediateFiscalResult(checkReq, checkResp);
                    TryMergeReceiptContextFromCheckResponse(checkResp, checkReq.CashboxUniqueNumber);
                }
                catch (Exception ex)
                {
                    _logger.Warn(
                        $"SendAuthRequest.{requestName} :: не удалось сохранить результат после успешного ответа | " +
                        $"ExternalCheckNumber={checkReq.ExternalCheckNumber} Message={ex.Message}");
                }
            }

            _logger.Debug(
                $"SendAuthRequest.{requestName} :: успешно | Url={url} CorrelationId={GetCorrelationId(requestBody) ?? "n/a"}");

            return responseResult.ResponseData;
        }

        /// <summary>
        /// Makes exactly one POST attempt with no retries. Network errors and timeouts come out as
        /// exceptions, and the caller decides whether to queue, switch domain or give up.
        /// </summary>
        private RequestResult<TResponse> SendRequestOnce<TRequest, TResponse>(
            TRequest requestBody,
            string url,
            string baseAddress,
            string apiKey,
            string callerName)
            where TRequest : class, new()
            where TResponse : class, new()
        {
            var requestName = $"SendAuthRequest.{callerName ?? "Unknown"}";
            _logger.Trace($"{requestName} :: начало");

            // Checked before the timeout source and request are created, so a null body costs
            // nothing.
            if (requestBody == null)
            {
                throw new InvalidOperationException("Параметры запроса пусты");
            }

            using (var cts = new CancellationTokenSource())
            {
                // Example: after SetRequestTimeoutSeconds(30) the limit is 30 s; with null it is
                // 15 s. When the limit passes, SendAsync is cancelled with a
                // TaskCanceledException, which IsConnectionFailure treats as lost connectivity.
                var timeoutSeconds = _requestTimeoutSeconds ?? 15;
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

                var jsonRequest = requestBody.ToJson();
                _logger.Trace($"{requestName} :: адрес {url}");
                // The logged copy has token, login, password and customer contact fields masked.
                // The unmasked JSON is what gets sent.
                _logger.Trace($"{requestName} :: >>> {SanitizeJsonForLog(jsonRequest)}");

                using (var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json"))
                {
                    // Throws before any network activity if the URL is empty or the client has no
                    // BaseAddress.
                    var requestUri = BuildRequestUri(url, baseAddress);
                    using (var request = new HttpRequestMessage
                    {
                        Content = content,
                        Method = HttpMethod.Post,
                        RequestUri = requestUri
                    })
                    {
                        // Явно добавляем заголовок приоритета языка для каждого запроса
                        if (!string.IsNullOrWhiteSpace(_language))
                        {
                            request.Headers.TryAddWithoutValidation("Accept-Language", _language);
                        }

                        // An explicit key wins over the stored one. AuthorizeInternal passes its
                        // key this way because _apiKey is stored only after authorization
                        // succeeds.
                        var effectiveApiKey = string.IsNullOrEmpty(apiKey) ? _apiKey : apiKey;
                        if (string.IsNullOrEmpty(effectiveApiKey))
                        {
                            throw new InvalidOperationException("API Key не задан.");
                        }

                        request.Headers.Add("X-API-KEY", effectiveApiKey);

                        // Blocks until headers arrive or the timeout cancels the call. HttpClient
                        // returns error statuses such as 401 or 500 as responses rather than
                        // exceptions, so the body decides the outcome.
                        var response = _client.SendAsync(request, cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                        try
                        {
                            _logger.Trace($"{requestName} :: код ответа {response.StatusCode}");
                            var responseStr = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter()
                                .GetResult();
                            // An empty body raises InvalidOperationException. This is not counted
                            // as a connection failure, so the request is not queued.
                            if (string.IsNullOrEmpty(responseStr))
                            {
                                throw new InvalidOperationException("Ответ от сервера пустой");
                            }

                            _logger.Trace($"{requestName} :: <<< {SanitizeJsonForLog(responseStr)}");
                            // Any non-empty body counts as the link being back, before the JSON
                            // check, so even an HTML page from a gateway closes the open outage
                            // record.
                            TryMarkConnectionRestored(callerName);

                            // A non-JSON body raises WebKassaUnexpectedResponseException. The
                            // alternative-domain loop skips to the next domain on it, and queue
                            // replay stops on it.
                            EnsureJsonResponse(response, responseStr, requestName);

                            var responseResult = responseStr.FromJson<BaseResponse<TResponse>>();
                            // The header is read here because the response is disposed in the
                            // finally block, before the caller learns about a 505.
                            var alternativeDomains = GetAlternativeDomains(response);

                            return new RequestResult<TResponse>(responseResult, alternativeDomains);
                        }
                        finally
                        {
                            response?.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Сетевой запрос корней API (например GET /api-history/v4/...), без body как у POST авторизованных методов.
        /// </summary>
        private BaseResponse<TResponse> SendGetRequest<TResponse>(
            string url,
            string callerName)
            where TResponse : class, new()
        {
            // Unlike the POST path, connection failures are not caught here. Nothing is recorded
            // as an outage or queued; the exception goes straight to the caller.
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("URL запроса пуст.");
            }

            using (var cts = new CancellationTokenSource())
            {
                var timeoutSeconds = _requestTimeoutSeconds ?? 15;
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

                var requestUri = BuildRequestUri(url, null);
                using (var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = requestUri
                })
                {
                    // Always uses the stored key, so this path needs a successful Authorize first.
                    var effectiveApiKey = _apiKey;
                    if (string.IsNullOrEmpty(effectiveApiKey))
                    {
                        throw new InvalidOperationException("API Key не задан.");
                    }

                    request.Headers.Add("X-API-KEY", effectiveApiKey);
                    _logger.Trace($"SendAuthRequest.{callerName ?? "Unknown"} :: адрес {url}");

                    var response = _client.SendAsync(request, cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                    try
                    {
                        var responseStr = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        // A whitespace-only body also counts as empty here, while the POST senders
                        // check only for null or an empty string.
                        if (string.IsNullOrWhiteSpace(responseStr))
                        {
                            throw new InvalidOperationException("Ответ от сервера пустой");
                        }

                        _logger.Trace(
                            $"SendAuthRequest.{callerName ?? "Unknown"} :: <<< {SanitizeJsonForLog(responseStr)}");

                        EnsureJsonResponse(response, responseStr, $"SendAuthRequest.{callerName ?? "Unknown"}");

                        var responseResult = responseStr.FromJson<BaseResponse<TResponse>>();
                        if (responseResult == null)
                        {
                            throw new InvalidOperationException("Ответ от сервера не распознан.");
                        }

                        // Every error is thrown, including 2 and 505, since this path has no
                        // re-authorization or domain fallback.
                        if (HasErrors(responseResult))
                        {
                            throw CreateWebKassaException(responseResult);
                        }

                        if (responseResult.Data == null)
                            throw new ArgumentNullException("", "В ответе от сервиса WebKassa пришел пустой ответ");

                        // The outage is closed only after a fully valid answer, whereas the POST
                        // senders close it before the JSON check.
                        TryMarkConnectionRestored(callerName);

                        return responseResult;
                    }
                    finally
                    {
                        response?.Dispose();
                    }
                }
            }
        }

        private BaseResponse<TResponse> ReauthorizeAndRetry<TRequest, TResponse>(
            TRequest requestBody,
            string url,
            string baseAddress,
            string apiKey,
            bool allowAlternativeDomains,
            string callerName)
            where TRequest : class, new()
            where TResponse : class, new()
        {
            // Needs the credentials stored by an earlier successful Authorize. Without them the
            // original error 2 turns into this InvalidOperationException.
            if (string.IsNullOrEmpty(_apiKey) || string.IsNullOrEmpty(_login) || string.IsNullOrEmpty(_password))
            {
                throw new InvalidOperationException("Невозможно переавторизоваться: отсутствуют учетные данные.");
            }

            _logger.Trace($"SendAuthRequest.{callerName ?? "Unknown"} :: токен истёк, повторная авторизация.");
            // May itself throw, for example on a network failure or an empty token. The exception
            // reaches the original caller, and nothing is queued.
            AuthorizeInternal(_apiKey, _login, _password);
            // The request object still holds the expired token. Reflection writes the new one into
            // a writable string Token property so the resend carries it; a body without such a
            // property goes out unchanged.
            TryUpdateToken(requestBody, _token);

            // Re-authorization is off for the resend, so a second error 2 is thrown and at most
            // one re-authorization happens per call. Queueing is also off, so a network failure
            // now throws instead of queueing. baseAddress is passed through, so a retry started on
            // an alternative domain stays on it.
            return SendAuthRequestInternal<TRequest, TResponse>(
                requestBody,
                url,
                baseAddress,
                apiKey,
                allowReauthorization: false,
                allowAlternativeDomains,
                callerName,
                processQueue: false,
                enqueueOnConnectionFailure: false);
        }

        private BaseResponse<TResponse> SendUsingAlternativeDomains<TRequest, TResponse>(
            TRequest requestBody,
            string url,
            IReadOnlyList<string> alternativeDomains,
            string apiKey,
            bool allowReauthorization,
            string callerName)
            where TRequest : class, new()
            where TResponse : class, new()
        {
            // If the 505 answer carried no AlternativeDomainNames header, or only an empty one,
            // there is nowhere to go and the call fails.
            if (alternativeDomains == null || alternativeDomains.Count == 0)
            {
                throw new InvalidOperationException("AlternativeDomainNames отсутствует в ответе WebKassa.");
            }

            foreach (var domain in alternativeDomains)
            {
                if (string.IsNullOrWhiteSpace(domain))
                {
                    continue;
                }

                // The domain is trimmed and then passed as baseAddress. BuildRequestUri swaps the
                // host, and also the scheme and port for absolute values, while keeping the
                // request's path.
                var normalizedDomain = domain.Trim();
                _logger.Trace(
                    $"SendAuthRequest.{callerName ?? "Unknown"} :: альтернативный домен {normalizedDomain}");
                RequestResult<TResponse> response;

                try
                {
                    // Only non-JSON answers are caught here. A connection failure or any other
                    // exception on one domain leaves the loop and reaches the caller.
                    response = SendRequestOnce<TRequest, TResponse>(
                        requestBody,
                        url,
                        normalizedDomain,
                        apiKey,
                        callerName);
                }
                catch (WebKassaUnexpectedResponseException)
                {
                    // ответ альтернативного домена тоже не в формате JSON — пробуем следующий
                    continue;
                }

                if (response.ResponseData == null)
                {
                    continue;
                }

                // This domain also answered 505, so the next one is tried.
                if (HasErrorCode(response.ResponseData, 505))
                {
                    continue;
                }

                // Error 2 on a domain leads to re-authorization and a retry on that same domain,
                // with alternatives turned off. If re-authorization is not allowed, the code falls
                // through to HasErrors and throws.
                if (HasErrorCode(response.ResponseData, 2) && allowReauthorization)
                {
                    return ReauthorizeAndRetry<TRequest, TResponse>(
                        requestBody,
                        url,
                        normalizedDomain,
                        apiKey,
                        allowAlternativeDomains: false,
                        callerName);
                }

                // Any other error ends the search: the domain answered, so its error is final and
                // no further domain is tried.
                if (HasErrors(response.ResponseData))
                {
                    throw CreateWebKassaException(response.ResponseData);
                }

                // Only an answer without errors makes this domain the base for later requests.
                PersistActiveUrl(normalizedDomain, callerName);
                return response.ResponseData;
            }

            // Reached when every domain was blank, answered non-JSON, returned a null body or
            // answered 505 again.
            throw new InvalidOperationException("Не удалось выполнить запрос по альтернативным доменам WebKassa.");
        }

        private void PersistActiveUrl(string domain, string callerName)
        {
            lock (_emergencyUrlsLock)
            {
                // Calls with no explicit base address and no override now go to this domain until
                // SetBaseUrl sets an override.
                _activeBaseUrl = domain;

                if (!_emergencyUrls.Contains(domain))
                {
                    _emergencyUrls.Add(domain);
                }
            }

            _logger.Info($"SendAuthRequest.{callerName ?? "Unknown"} :: активный адрес переключён на '{domain}'");
        }

        private void AuthorizeInternal(string apiKey, string login, string password)
        {
            var authRequest = new AuthorizationRequest
            {
                Login = login,
                Password = password
            };

            // Uses the shared pipeline with alternative domains allowed, so authorization itself
            // can follow a 505. Re-authorization is off, which would otherwise recurse, and so is
            // queueing, since a login cannot be replayed offline.
            var authResponse = SendAuthRequestInternal<AuthorizationRequest, AuthorizationResponse>(
                authRequest,
                "api/v4/Authorize",
                null,
                apiKey,
                allowReauthorization: false,
                allowAlternativeDomains: true,
                callerName: "Authorization",
                processQueue: false,
                enqueueOnConnectionFailure: false);

            // A response without errors but with a blank token is still a failure.
            if (string.IsNullOrEmpty(authResponse?.Data?.Token))
            {
                throw new ArgumentNullException("", "В ответе от сервиса пришел пустой токен");
            }

            // Fields are assigned only after a valid token arrives, so a failed attempt leaves the
            // previous session usable. Setting _tokenReceivedUtc here restarts both the 24-hour
            // and the 30-minute clocks.
            _login = login;
            _password = password;
            _token = authResponse.Data.Token;
            _tokenReceivedUtc = DateTime.UtcNow;
            _apiKey = apiKey;
        }

        /// <summary>
        /// Если есть учётные данные и с момента получения токена прошло 24 часа — новый Authorize перед запросом.
        /// Сам <c>/Authorize</c> не трогаем (иначе рекурсия при настройках/UI).
        /// </summary>
        private void EnsureTokenFreshBySchedule(string url, string callerName)
        {
            // All four values must be present; before the first successful authorization there is
            // nothing to refresh with.
            if (string.IsNullOrWhiteSpace(_token) || string.IsNullOrWhiteSpace(_apiKey)
                || string.IsNullOrWhiteSpace(_login) || string.IsNullOrWhiteSpace(_password))
                return;

            // The Authorize URL contains "/Authorize", so AuthorizeInternal's own trip through
            // SendAuthRequestInternal skips this check. Without the skip, a stale timestamp would
            // call AuthorizeInternal again from inside itself over and over, because the timestamp
            // is updated only after success.
            if (url != null && url.IndexOf("/Authorize", StringComparison.OrdinalIgnoreCase) >= 0)
                return;

            var receivedUtc = _tokenReceivedUtc;
            if (receivedUtc == default)
                return;

            // Example: a token received 23 hours ago is left alone; at 25 hours a new Authorize
            // runs with the stored credentials before the request is sent.
            if (DateTime.UtcNow - receivedUtc < ScheduledTokenRefreshInterval)
                return;

            _logger.Info($"SendAuthRequest.{callerName ?? "Unknown"} :: токену больше 24 ч, обновляем токен.");
            AuthorizeInternal(_apiKey, _login, _password);
        }

        private Uri BuildRequestUri(string url, string baseAddress)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException("URL запроса пуст.");
            }

            // Path and query come from resolving url against BaseAddress with the standard Uri
            // rules. A relative url without a leading slash is appended after the last slash of
            // BaseAddress.
            var baseUri = _client.BaseAddress ?? throw new InvalidOperationException("BaseAddress не задан.");
            var requestUri = new Uri(baseUri, url);

            // Order of precedence: an explicit baseAddress (an alternative-domain attempt or its
            // retry), then the SetBaseUrl override, then the last working alternative domain. With
            // none of them the resolved URI is used as it is.
            var targetBase = !string.IsNullOrWhiteSpace(baseAddress)
                ? baseAddress
                : !string.IsNullOrWhiteSpace(_baseUrlOverride)
                    ? _baseUrlOverride
                    : _activeBaseUrl;

            if (string.IsNullOrWhiteSpace(targetBase))
            {
                return requestUri;
            }

            // For an absolute value, scheme, host and port are replaced and the path is kept. A
            // default port becomes -1 so that the URI carries no explicit port.
            if (Uri.TryCreate(targetBase, UriKind.Absolute, out var absoluteBase))
            {
                var builder = new UriBuilder(requestUri)
                {
                    Scheme = absoluteBase.Scheme,
                    Host = absoluteBase.Host,
                    Port = absoluteBase.IsDefaultPort ? -1 : absoluteBase.Port
                };

                return builder.Uri;
            }

            // A value that is not an absolute URI is taken as a bare host name. The scheme stays
            // the one from BaseAddress, and the port is reset to that scheme's default.
            var builderFallback = new UriBuilder(requestUri)
            {
                Host = targetBase.Trim(),
                Port = -1
            };

            return builderFallback.Uri;
        }

        private static bool HasErrorCode<TResponse>(BaseResponse<TResponse> responseData, int code)
        {
            // A null envelope or a null Errors list counts as not having the code.
            return responseData?.Errors != null &&
                   responseData.Errors.Any(x => x.Code == code);
        }

        private static bool HasErrors<TResponse>(BaseResponse<TResponse> responseData)
        {
            return responseData?.Errors != null && responseData.Errors.Count > 0;
        }

        /// <summary>
        /// Only the first error's code and text go into the exception; the rest are dropped. An
        /// envelope without errors gives a generic message and no code.
        /// </summary>
        private Exception CreateWebKassaException<TResponse>(BaseResponse<TResponse> responseData)
        {
            if (responseData?.Errors == null || responseData.Errors.Count == 0)
            {
                return new WebKassaException("Неизвестная ошибка WebKassa.");
            }

            var first = responseData.Errors.First();
            var message = string.IsNullOrEmpty(first.Text)
                ? $"Ошибка WebKassa. Код {first.Code}"
                : $"Ошибка WebKassa. Код {first.Code}: {first.Text}";

            return new WebKassaException(message, first.Code);
        }

        private static IReadOnlyList<string> GetAlternativeDomains(HttpResponseMessage response)
        {
            if (response == null)
            {
                return Array.Empty<string>();
            }

            // The header may come as several values, and each value may be a comma-separated list.
            // Example: a single value "first, second,," gives two entries; the empty pieces are
            // dropped.
            if (response.Headers.TryGetValues("AlternativeDomainNames", out var values))
            {
                return values
                    .SelectMany(x => x.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    .Select(x => x.Trim())
                    .Where(x => !string.IsNullOrEmpty(x))
                    .ToList();
            }

            return Array.Empty<string>();
        }

        private void TryUpdateToken<TRequest>(TRequest requestBody, string token)
            where TRequest : class, new()
        {
            // Does nothing when the token is empty, the type has no Token property, the property
            // is read-only or it is not a string.
            if (requestBody == null || string.IsNullOrEmpty(token))
            {
                return;
            }

            var property = requestBody.GetType().GetProperty("Token");
            if (property == null || !property.CanWrite)
            {
                return;
            }

            if (property.PropertyType == typeof(string))
            {
                property.SetValue(requestBody, token);
            }
        }

        /// <summary>
        /// Отправляет все накопившиеся запросы из очереди в WebKassa (при их наличии).
        /// </summary>
        internal bool TrySendPendingRequests(string callerName)
        {
            // True means nothing blocked the flush, including the cases with no database, no
            // cashbox, no token or a null context. False is returned only when the connection is
            // down.
            if (_dbContextFactory == null || string.IsNullOrWhiteSpace(_cashBoxNo))
                return true;

            if (string.IsNullOrEmpty(_token))
            {
                return true;
            }

            // This context only reads the queue and marks rows. Each send opens its own context in
            // TrySendCachedRequest.
            using (var db = _dbContextFactory.Create(_cashBoxNo))
            {
                if (db == null)
                    return true;

                // The refresh runs before the probe, so replayed bodies get the newest token
                // through UpdateTokenInJson. The placeholder URL never contains "/Authorize", so
                // the refresh is not skipped.
                EnsureTokenFreshBySchedule("queue/flush", callerName);

                // The lock is held through the probe and the whole loop. A second caller waits
                // instead of sending the same rows a second time.
                lock (_queueLock)
                {
                    // One probe runs before any row is sent. If the link is down, the outage is
                    // recorded and the flush stops with the queue untouched.
                    if (!TryCheckConnectionOnce())
                    {
                        RecordConnectionLost(callerName, null);
                        return false;
                    }

                    // Rows are sent oldest first. ToList takes a snapshot, so the updates made
                    // inside the loop do not disturb the enumeration.
                    foreach (var item in db.PendingRequests().OrderBy(x => x.CreatedDateTime).ToList())
                    {
                        var prepaymentHold = ResolvePrepaymentHold(db, item, callerName);
                        // A held row stays queued and the loop moves on, so a final-payment check
                        // waiting for its prepayment does not block unrelated rows.
                        if (prepaymentHold == PrepaymentHold.Wait)
                        {
                            continue;
                        }

                        if (prepaymentHold == PrepaymentHold.DeadLetter)
                        {
                            // Flagging the row as sent after dead-lettering keeps it from being
                            // replayed; the dead-letter table holds the copy.
                            db.RequestCacheTable.Where(x => x.Id == item.Id).Set(x => x.IsSent, true).Update();
                            continue;
                        }

                        var sendResult = TrySendCachedRequest(item, callerName);

                        // The flush stops at once and the remaining rows wait for the next one.
                        // Only this case reports false to the caller.
                        if (sendResult == CachedSendResult.ConnectionFailed)
                        {
                            return false;
                        }

                        // A non-JSON answer stops the flush, yet the method still returns true.
                        // The row keeps its retry count and is retried first next time, since the
                        // queue is processed oldest first.
                        if (sendResult == CachedSendResult.Rejected)
                        {
                            // постоянный сбой формата ответа — запрос остаётся в очереди, отправка очереди прекращается
                            return true;
                        }

                        // A deferred row is left unflagged, so it is retried on the next flush,
                        // and the loop continues with later rows.
                        if (sendResult == CachedSendResult.Sent ||
                            sendResult == CachedSendResult.DeadLettered)
                        {
                            db.RequestCacheTable.Where(x => x.Id == item.Id).Set(x => x.IsSent, true).Update();
                        }
                    }
                }
            }

            return true;
        }

        private PrepaymentHold ResolvePrepaymentHold(DbContext db, RequestCache item, string callerName)
        {
            // Only final-payment checks linked to an order are checked for prepayments; everything
            // else goes through.
            if (item.FlowType != FiscalOperationFlowType.FinalPayment || !item.OrderId.HasValue)
            {
                return PrepaymentHold.None;
            }

            // Looks up the order's prepayment cheques that have not reached the service, split
            // into ones still pending and ones lost.
            var pending = db.GetUndeliveredPrepaymentCheques(item.OrderId.Value);
            if (!pending.Any)
            {
                return PrepaymentHold.None;
            }

            // While any prepayment is still pending, the final-payment check waits. If only lost
            // ones remain, the check goes to the dead-letter table too, because it cannot follow
            // its prepayment.
            if (pending.Pending.Length > 0)
            {
                _logger.Info(
                    $"SendAuthRequest.{callerName ?? "Unknown"} :: чек закрытия ждёт доставки чеков предоплат | " +
                    $"CorrelationId={item.CorrelationId} OrderId={item.OrderId} {pending}");
                return PrepaymentHold.Wait;
            }

            var errorText = "Чек предоплаты не доставлен в WebKassa (DLQ или истёк срок очереди): " +
                            string.Join(",", pending.Lost) +
                            ". Чек закрытия отправляется после разбора чека предоплаты.";
            // No response and no error code exist yet. The row's current retry count is recorded
            // as it stands.
            MoveToDeadLetter(item, null, null, errorText, item.RetryCount);
            _logger.Warn(
                $"SendAuthRequest.{callerName ?? "Unknown"} :: чек закрытия перенесён в DLQ: чек предоплаты не будет доставлен | " +
                $"CorrelationId={item.CorrelationId} OrderId={item.OrderId} {pending}");
            return PrepaymentHold.DeadLetter;
        }

        /// <summary>
        /// Ставит чек в оффлайн-очередь (MessagesCache) и возвращает оффлайн-подобный ответ.
        /// </summary>
        internal CheckResponse EnqueueCheck(CheckRequest request, string callerName)
        {
            // Writes the token and cashbox into the caller's request, as SendCheck does, and then
            // queues it without trying the network at all.
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            request.Token = _token;
            request.CashboxUniqueNumber = _cashBoxNo;

            // If the check cannot be queued, this InvalidOperationException is the caller's only
            // sign that the check is neither sent nor stored.
            if (!TryEnqueueFailedRequest(request, "api/v4/check", callerName))
            {
                throw new InvalidOperationException("Не удалось поставить чек в оффлайн-очередь.");
            }

            _logger.Info(
                $"SendAuthRequest.{callerName ?? "Unknown"} :: чек в очереди, возврат оффлайн-подобного ответа | ExternalCheckNumber={request.ExternalCheckNumber}");
            // Gives the same placeholder answer as the network-failure path in
            // SendAuthRequestInternal, so callers handle both in one way.
            return CheckResponse.ForQueuedCheck(DateTime.Now);
        }

        private CachedSendResult TrySendCachedRequest(RequestCache item, string callerName)
        {
            try
            {
                // Opened without a using block so that the finally block below disposes it. The
                // outer try turns a connection failure at any step into ConnectionFailed.
                var db = _dbContextFactory.Create(_cashBoxNo);
                try
                {
                    // A stored body holds the token from the moment it was queued. Swapping in the
                    // current token keeps replay from failing with error 2 after a
                    // re-authorization; a body without a Token property is sent unchanged.
                    var requestJson = UpdateTokenInJson(item.RequestBodyJson, _token);
                    // The attempt time is recorded before sending, so it is kept even if the send
                    // throws.
                    db.RequestCacheTable
                        .Where(x => x.Id == item.Id)
                        .Set(x => x.LastAttemptDateTime, DateTime.Now)
                        .Update();

                    // Raw send with no re-authorization, no alternative domains and no
                    // re-queueing. The method name saved with the row labels the log lines when
                    // present.
                    var responseJson = SendRawRequestOnce(requestJson, item.Url, null, null, item.MethodName ?? callerName);

                    // код 14 — чек с таким внешним номером уже принят WebKassa ранее (дубликат очереди).
                    // Сохраняем данные чека из ответа. Бывает, что сервис при дубликате возвращает
                    // ошибку без данных чека (Data=null) — тогда ФП неизвестен, обработать нечего,
                    // но запрос считаем отправленным: он дошёл до сервиса, ответ — повтор.
                    var isDuplicate = ResponseHasErrorCode(responseJson, 14);
                    // Error 14 without Data: the service already holds the check but returned no
                    // fiscal data, so nothing is stored and the row counts as sent.
                    if (isDuplicate && TryGetResponseData(responseJson) == null)
                    {
                        _logger.Warn(
                            $"SendAuthRequest.{callerName ?? "Unknown"} :: запрос из очереди — дубликат (код 14) без данных чека, ФП неизвестен, считаем отправленным | " +
                            $"ExternalCheckNumber={item.CorrelationId}");
                        TryCompleteQueuedPrepaymentOperation(item, responseJson);
                        _telemetry?.TrackFiscalizationSent();
                        return CachedSendResult.Sent;
                    }

                    // A duplicate that carries Data skips the error handling and falls through to
                    // the save step below, like a normal success.
                    if (isDuplicate)
                    {
                        _logger.Debug(
                            $"SendAuthRequest.{callerName ?? "Unknown"} :: запрос из очереди — дубликат (код 14), сохраняем данные чека из ответа | " +
                            $"ExternalCheckNumber={item.CorrelationId}");
                    }
                    else if (ResponseHasErrors(responseJson))
                    {
                        // Unreadable or missing Errors give a null code, which counts as
                        // non-retriable.
                        var errorInfo = TryGetFirstResponseError(responseJson);
                        var errorCode = errorInfo?.Code;
                        var retriableBusinessError = IsRetriableBusinessError(errorCode);
                        // Example: a row with RetryCount 0 gets an error other than 2 or 505, so
                        // its count becomes 1 and it is deferred. On the next flush the count
                        // becomes 2, which exceeds 1, so it is dead-lettered. Errors 2 and 505 are
                        // deferred at any count.
                        var retryCount = item.RetryCount + 1;
                        db.RequestCacheTable
                            .Where(x => x.Id == item.Id)
                            .Set(x => x.RetryCount, retryCount)
                            .Set(x => x.LastAttemptDateTime, DateTime.Now)
                            .Update();

                        if (!retriableBusinessError && retryCount > MaxNonRetriableRetryCount)
                        {
                            MoveToDeadLetter(item, responseJson, errorCode, errorInfo?.Text, retryCount);
                            _logger.Warn(
                                $"SendAuthRequest.{callerName ?? "Unknown"} :: запрос из очереди перенесён в DLQ | Code={errorCode}");
                            return CachedSendResult.DeadLettered;
                        }

                        _logger.Warn(
                            $"SendAuthRequest.{callerName ?? "Unknown"} :: запрос из очереди отложен | Code={errorCode} Retry={retryCount} Retriable={retriableBusinessError}");
                        return CachedSendResult.Deferred;
                    }

                    // Falls back to the number inside the stored JSON when the row has no
                    // correlation id of its own.
                    var correlationId = string.IsNullOrWhiteSpace(item.CorrelationId)
                        ? GetCorrelationIdFromRequestJson(item.RequestBodyJson)
                        : item.CorrelationId;

                    // Only check URLs, matched case-insensitively, store a fiscal result and
                    // update prepayment state. Money operations are just counted and flagged as
                    // sent.
                    if (item.Url != null && item.Url.IndexOf("check", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        TrySaveFinalFiscalResult(correlationId, responseJson, item);
                        TryCompleteQueuedPrepaymentOperation(item, responseJson);
                    }

                    _telemetry?.TrackFiscalizationSent();
                    return CachedSendResult.Sent;
                }
                finally
                {
                    db?.Dispose();
                }
            }
            catch (Exception ex) when (IsConnectionFailure(ex))
            {
                // Covers network errors and timeouts. The row keeps its retry count and changes
                // only in its last-attempt time.
                RecordConnectionLost(callerName, ex);
                return CachedSendResult.ConnectionFailed;
            }
            catch (WebKassaUnexpectedResponseException ex)
            {
                // ответ не в формате JSON: запрос не переносим в DLQ и не тратим попытку, отправка очереди останавливается
                _logger.Warn(
                    $"SendAuthRequest.{callerName ?? "Unknown"} :: запрос из очереди отклонён: ответ не в формате JSON, отправка очереди остановлена | StatusCode={ex.StatusCode}");
                return CachedSendResult.Rejected;
            }
        }

        /// <summary>
        /// Отправка без постановки в очередь: фоновый цикл сам обрабатывает очередь, вторая копия
        /// MessagesCache создавалась бы при любом обрыве сети или коротком таймауте.
        /// </summary>
        private string SendRawRequestOnce(string requestJson, string url, string baseAddress, string apiKey, string callerName)
        {
            // Same request building as SendRequestOnce, but it sends JSON that is already
            // serialized and returns the raw text unparsed, so callers read Errors and Data
            // through JObject.
            var requestName = $"SendAuthRequest.{callerName ?? "Unknown"}";
            _logger.Trace($"{requestName} :: начало");

            if (string.IsNullOrEmpty(requestJson))
                throw new InvalidOperationException("Параметры запроса пусты");

            using (var cts = new CancellationTokenSource())
            {
                var timeoutSeconds = _requestTimeoutSeconds ?? 15;
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

                _logger.Trace($"{requestName} :: адрес {url}");
                _logger.Trace($"{requestName} :: >>> {SanitizeJsonForLog(requestJson)}");

                using (var content = new StringContent(requestJson, Encoding.UTF8, "application/json"))
                {
                    var requestUri = BuildRequestUri(url, baseAddress);
                    using (var request = new HttpRequestMessage
                    {
                        Content = content,
                        Method = HttpMethod.Post,
                        RequestUri = requestUri
                    })
                    {
                        if (!string.IsNullOrWhiteSpace(_language))
                        {
                            request.Headers.TryAddWithoutValidation("Accept-Language", _language);
                        }

                        var effectiveApiKey = string.IsNullOrEmpty(apiKey) ? _apiKey : apiKey;
                        if (string.IsNullOrEmpty(effectiveApiKey))
                        {
                            throw new InvalidOperationException("API Key не задан.");
                        }

                        request.Headers.Add("X-API-KEY", effectiveApiKey);

                        var response = _client.SendAsync(request, cts.Token).ConfigureAwait(false).GetAwaiter().GetResult();
                        try
                        {
                            _logger.Trace($"{requestName} :: код ответа {response.StatusCode}");
                            var responseStr = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter()
                                .GetResult();
                            // An empty body raises InvalidOperationException. That is not a
                            // connection failure or a non-JSON answer, so the exception escapes
                            // TrySendCachedRequest and the flush.
                            if (string.IsNullOrEmpty(responseStr))
                            {
                                throw new InvalidOperationException("Ответ от сервера пустой");
                            }

                            _logger.Trace($"{requestName} :: <<< {SanitizeJsonForLog(responseStr)}");
                            // As in SendRequestOnce, any non-empty body closes an open outage,
                            // even before the JSON check.
                            TryMarkConnectionRestored(callerName);

                            EnsureJsonResponse(response, responseStr, requestName);

                            // The text is returned even when it carries errors;
                            // TrySendCachedRequest classifies them.
                            return responseStr;
                        }
                        finally
                        {
                            response?.Dispose();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a placeholder row that marks the check as queued and offline, with no fiscal
        /// fields. An existing row is switched back to non-final.
        /// </summary>
        private void TryUpsertQueuedFiscalResult(CheckRequest request, string correlationId)
        {
            if (_dbContextFactory == null || string.IsNullOrWhiteSpace(_cashBoxNo) || request == null)
                return;

            // The correlation id is preferred over the request's own external number as the key.
            var externalCheckNumber = string.IsNullOrWhiteSpace(correlationId)
                ? request.ExternalCheckNumber
                : correlationId;
            if (string.IsNullOrWhiteSpace(externalCheckNumber))
                return;

            var now = DateTime.Now;
            using (var db = _dbContextFactory.Create(_cashBoxNo))
            {
                if (db == null)
                    return;

                var existing = db.FiscalResultCacheTable
                    .FirstOrDefault(x => x.ExternalCheckNumber == externalCheckNumber);

                if (existing == null)
                {
                    // The date is stored as text in "dd.MM.yyyy HH:mm:ss" format, using local time
                    // and the invariant culture, so it does not depend on the machine's locale.
                    db.Insert(new FiscalResultCache
                    {
                        ExternalCheckNumber = externalCheckNumber,
                        CashboxUniqueNumber = request.CashboxUniqueNumber,
                        IsFinal = false,
                        CheckNumber = null,
                        TicketUrl = null,
                        TicketPrintUrl = null,
                        ShiftNumber = null,
                        DateTime = now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                        OfflineMode = true,
                        ResponseJson = null,
                        OrderId = request.OrderId,
                        ChequeId = request.ChequeId,
                        Refund = request.Refund,
                        PrepaymentId = request.PrepaymentId,
                        CreatedDateTime = now,
                        UpdatedDateTime = now
                    });

                    return;
                }

                // An update keeps any fiscal number and URLs already stored but sets IsFinal back
                // to false and OfflineMode back to true.
                db.FiscalResultCacheTable
                    .Where(x => x.Id == existing.Id)
                    .Set(x => x.CashboxUniqueNumber, request.CashboxUniqueNumber)
                    .Set(x => x.IsFinal, false)
                    .Set(x => x.OfflineMode, true)
                    .Set(x => x.OrderId, request.OrderId)
                    .Set(x => x.ChequeId, request.ChequeId)
                    .Set(x => x.Refund, request.Refund)
                    .Set(x => x.PrepaymentId, request.PrepaymentId)
                    .Set(x => x.UpdatedDateTime, now)
                    .Update();
            }
        }

        private void TrySaveFinalFiscalResult(string externalCheckNumber, string responseJson, RequestCache sourceRequest)
        {
            // The raw response text from a queue replay is needed; blank input or a missing key
            // writes nothing.
            if (_dbContextFactory == null ||
                string.IsNullOrWhiteSpace(_cashBoxNo) ||
                string.IsNullOrWhiteSpace(externalCheckNumber) ||
                string.IsNullOrWhiteSpace(responseJson))
                return;

            try
            {
                using (var db = _dbContextFactory.Create(_cashBoxNo))
                {
                    if (db == null)
                        return;

                    // A parse error or a field that cannot be converted is caught below and only
                    // logged, so a bad answer never stops the flush.
                    var jObject = JObject.Parse(responseJson);
                    var data = jObject["Data"] as JObject;
                    if (data == null)
                        return;

                    var checkNumber = data["CheckNumber"]?.Value<string>();
                    var ticketUrl = data["TicketUrl"]?.Value<string>();
                    var ticketPrintUrl = data["TicketPrintUrl"]?.Value<string>();
                    var dateTime = data["DateTime"]?.Value<string>();
                    var shiftNumber = data["ShiftNumber"]?.Value<int?>();
                    // Example: Data with CashboxOfflineMode null and OfflineMode true gives true;
                    // with neither field present the value is false.
                    var offlineMode = data["CashboxOfflineMode"]?.Value<bool?>()
                                      ?? data["OfflineMode"]?.Value<bool?>()
                                      ?? false;
                    // Read from the nested Cashbox object; null if either level is missing.
                    var cashboxUniqueNumber = data["Cashbox"]?["UniqueNumber"]?.Value<string>();
                    var now = DateTime.Now;

                    var existing = db.FiscalResultCacheTable
                        .FirstOrDefault(x => x.ExternalCheckNumber == externalCheckNumber);

                    if (existing == null)
                    {
                        // ResponseJson holds the whole response text, including any Errors such as
                        // a duplicate code 14, not just Data.
                        db.Insert(new FiscalResultCache
                        {
                            ExternalCheckNumber = externalCheckNumber,
                            CashboxUniqueNumber = cashboxUniqueNumber,
                            IsFinal = true,
                            CheckNumber = checkNumber,
                            TicketUrl = ticketUrl,
                            TicketPrintUrl = ticketPrintUrl,
                            ShiftNumber = shiftNumber,
                            DateTime = dateTime,
                            OfflineMode = offlineMode,
                            ResponseJson = responseJson,
                            OrderId = sourceRequest?.OrderId,
                            ChequeId = sourceRequest?.ChequeId,
                            Refund = sourceRequest?.Refund ?? false,
                            PrepaymentId = sourceRequest?.PrepaymentId,
                            CreatedDateTime = now,
                            UpdatedDateTime = now
                        });
                    }
                    else
                    {
                        // On update, each null from the response keeps the stored value.
                        // OfflineMode and ResponseJson are always replaced, and IsFinal becomes
                        // true.
                        db.FiscalResultCacheTable
                            .Where(x => x.Id == existing.Id)
                            .Set(x => x.CashboxUniqueNumber, cashboxUniqueNumber ?? existing.CashboxUniqueNumber)
                            .Set(x => x.IsFinal, true)
                            .Set(x => x.CheckNumber, checkNumber ?? existing.CheckNumber)
                            .Set(x => x.TicketUrl, ticketUrl ?? existing.TicketUrl)
                            .Set(x => x.TicketPrintUrl, ticketPrintUrl ?? existing.TicketPrintUrl)
                            .Set(x => x.ShiftNumber, shiftNumber ?? existing.ShiftNumber)
                            .Set(x => x.DateTime, dateTime ?? existing.DateTime)
                            .Set(x => x.OfflineMode, offlineMode)
                            .Set(x => x.ResponseJson, responseJson)
                            .Set(x => x.OrderId, sourceRequest?.OrderId ?? existing.OrderId)
                            .Set(x => x.ChequeId, sourceRequest?.ChequeId ?? existing.ChequeId)
                            .Set(x => x.Refund, sourceRequest?.Refund ?? existing.Refund)
                            .Set(x => x.PrepaymentId, sourceRequest?.PrepaymentId ?? existing.PrepaymentId)
                            .Set(x => x.UpdatedDateTime, now)
                            .Update();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"SendAuthRequest.TrySaveFinalFiscalResult :: не удалось сохранить итоговый ответ: {ex.Message}");
            }
        }

        private void TryMergeReceiptContextFromCheckResponse(CheckResponse response, string cashBoxNoFromRequest)
        {
            // Needs a database, a current cashbox and a response; otherwise nothing is merged.
            if (_dbContextFactory == null || string.IsNullOrWhiteSpace(_cashBoxNo) || response == null)
                return;

            var receiptContext = ReceiptContextData.FromCheckResponse(response);
            if (receiptContext == null)
                return;

            // The context is stored under the cashbox named in the request, or the current one.
            // The database opened is always the current cashbox's.
            var target = !string.IsNullOrWhiteSpace(cashBoxNoFromRequest) ? cashBoxNoFromRequest : _cashBoxNo;
            if (string.IsNullOrWhiteSpace(target))
                return;

            try
            {
                using (var db = _dbContextFactory.Create(_cashBoxNo))
                {
                    if (db == null)
                        return;

                    // Database errors are only logged, so a failed merge never fails a successful
                    // fiscal call.
                    db.UpsertReceiptContextMerge(target, receiptContext);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"WebKassaHttpClient.TryMergeReceiptContextFromCheckResponse :: {ex.Message}");
            }
        }

        /// <summary>Результат X-отчёта — те же поля, что в ситуационных сообщениях статуса.</summary>
        public void TryMergeReceiptContextFromXReport(ZXReportResponse xReport)
        {
            // Stores X-report fields under the current cashbox. Without a database, a report or a
            // cashbox it does nothing, and errors are logged.
            if (_dbContextFactory == null || xReport == null || string.IsNullOrWhiteSpace(_cashBoxNo))
                return;

            var receiptContext = ReceiptContextData.FromXReport(xReport);
            if (receiptContext == null)
                return;

            try
            {
                using (var db = _dbContextFactory.Create(_cashBoxNo))
                {
                    if (db == null)
                        return;

                    db.UpsertReceiptContextMerge(_cashBoxNo, receiptContext);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"WebKassaHttpClient.TryMergeReceiptContextFromXReport :: {ex.Message}");
            }
        }

        private void TrySaveImmediateFiscalResult(CheckRequest request, CheckResponse response)
        {
            // Runs right after a successful online check. Missing inputs, or no database or
            // cashbox, skip the save.
            if (_dbContextFactory == null ||
                string.IsNullOrWhiteSpace(_cashBoxNo) ||
                request == null ||
                response == null)
                return;

            // The row key is the request's external number. A blank number means the result is not
            // cached and cannot be found later by GetFiscalResultByExternalCheckNumber.
            var externalCheckNumber = request.ExternalCheckNumber;
            if (string.IsNullOrWhiteSpace(externalCheckNumber))
                return;

            try
            {
                using (var db = _dbContextFactory.Create(_cashBoxNo))
                {
                    if (db == null)
                        return;

                    var now = DateTime.Now;
                    var existing = db.FiscalResultCacheTable
                        .FirstOrDefault(x => x.ExternalCheckNumber == externalCheckNumber);
                    // Stores the serialized CheckResponse, that is only the Data part, while the
                    // queue path stores the whole response envelope.
                    var responseJson = response.ToJson();

                    if (existing == null)
                    {
                        db.Insert(new FiscalResultCache
                        {
                            ExternalCheckNumber = externalCheckNumber,
                            CashboxUniqueNumber = request.CashboxUniqueNumber,
                            IsFinal = true,
                            CheckNumber = response.CheckNumber,
                            TicketUrl = response.TicketUrl,
                            TicketPrintUrl = response.TicketPrintUrl,
                            ShiftNumber = response.ShiftNumber,
                            DateTime = response.DateTime,
                            OfflineMode = response.CashboxOfflineMode,
                            ResponseJson = responseJson,
                            OrderId = request.OrderId,
                            ChequeId = request.ChequeId,
                            Refund = request.Refund,
                            PrepaymentId = request.PrepaymentId,
                            CreatedDateTime = now,
                            UpdatedDateTime = now
                        });
                    }
                    else
                    {
                        // On update, ShiftNumber, OfflineMode and Refund always take the new
                        // values. The other fields keep the stored value when the new one is null.
                        db.FiscalResultCacheTable
                            .Where(x => x.Id == existing.Id)
                            .Set(x => x.CashboxUniqueNumber, request.CashboxUniqueNumber ?? existing.CashboxUniqueNumber)
                            .Set(x => x.IsFinal, true)
                            .Set(x => x.CheckNumber, response.CheckNumber ?? existing.CheckNumber)
                            .Set(x => x.TicketUrl, response.TicketUrl ?? existing.TicketUrl)
                            .Set(x => x.TicketPrintUrl, response.TicketPrintUrl ?? existing.TicketPrintUrl)
                            .Set(x => x.ShiftNumber, response.ShiftNumber)
                            .Set(x => x.DateTime, response.DateTime ?? existing.DateTime)
                            .Set(x => x.OfflineMode, response.CashboxOfflineMode)
                            .Set(x => x.ResponseJson, responseJson)
                            .Set(x => x.OrderId, request.OrderId ?? existing.OrderId)
                            .Set(x => x.ChequeId, request.ChequeId ?? existing.ChequeId)
                            .Set(x => x.Refund, request.Refund)
                            .Set(x => x.PrepaymentId, request.PrepaymentId ?? existing.PrepaymentId)
                            .Set(x => x.UpdatedDateTime, now)
                            .Update();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(
                    $"SendAuthRequest.TrySaveImmediateFiscalResult :: не удалось сохранить результат | ExternalCheckNumber={externalCheckNumber} Message={ex.Message}");
            }
        }

        private void MoveToDeadLetter(
            RequestCache item,
            string responseJson,
            int? errorCode,
            string errorText,
            int retryCount)
        {
            // Inserts a copy of the queued row with the error. The queue row itself is left alone;
            // callers flag it as sent.
            if (_dbContextFactory == null ||
                string.IsNullOrWhiteSpace(_cashBoxNo) ||
                item == null)
                return;

            // Uses the row's correlation id, or else the number parsed from the stored body, so
            // the dead-letter entry can be matched to a check.
            var correlationId = string.IsNullOrWhiteSpace(item.CorrelationId)
                ? GetCorrelationIdFromRequestJson(item.RequestBodyJson)
                : item.CorrelationId;

            using (var db = _dbContextFactory.Create(_cashBoxNo))
            {
                if (db == null)
                    return;

                db.Insert(new DeadLetterQueue
                {
                    CreatedDateTime = DateTime.Now,
                    SourceRequestId = item.Id,
                    MethodName = item.MethodName,
                    Url = item.Url,
                    RequestBodyJson = item.RequestBodyJson,
                    ResponseJson = responseJson,
                    ErrorCode = errorCode,
                    ErrorText = errorText,
                    RetryCount = retryCount,
                    LastAttemptDateTime = DateTime.Now,
                    OrderId = item.OrderId,
                    ChequeId = item.ChequeId,
                    Refund = item.Refund,
                    PrepaymentId = item.PrepaymentId,
                    ExternalCheckNumber = correlationId
                });
            }
        }

        /// <summary>
        /// После успешной доставки предоплаты из очереди — переводит запись в состояние «Отправлена».
        /// </summary>
        private void TryCompleteQueuedPrepaymentOperation(RequestCache item, string responseJson)
        {
            // Rows without a flow type, such as money operations and plain checks, have no
            // prepayment state to update.
            if (_dbContextFactory == null || string.IsNullOrWhiteSpace(_cashBoxNo) || item?.FlowType == null)
                return;

            try
            {
                using (var db = _dbContextFactory.Create(_cashBoxNo))
                {
                    if (db == null)
                        return;

                    _logger.Trace(
                        $"SendAuthRequest.TryCompleteQueuedPrepaymentOperation :: начало | RequestId={item.Id} FlowType={item.FlowType} " +
                        $"OrderId={item.OrderId} PrepaymentId={item.PrepaymentId}");

                    // Only the Data part is kept; it is null for duplicates the service returned
                    // without data.
                    var data = TryGetResponseData(responseJson);
                    // A non-refund prepayment payment is marked by its external number. It needs
                    // the Data part, so a duplicate without data leaves the prepayment record
                    // unchanged.
                    if (item.FlowType == FiscalOperationFlowType.PrepaymentPayment && !item.Refund &&
                        !string.IsNullOrWhiteSpace(item.CorrelationId))
                    {
                        // Дубликат (код 14) сервис может вернуть без данных чека.
                        if (data == null)
                        {
                            _logger.Trace(
                                $"SendAuthRequest.TryCompleteQueuedPrepaymentOperation :: в ответе нет данных чека, предоплата остаётся в очереди | ExternalCheckNumber={item.CorrelationId} PrepaymentId={item.PrepaymentId}");
                            return;
                        }

                        db.MarkPrepaymentPaymentSent(item.CorrelationId, data);
                        _logger.Trace(
                            $"SendAuthRequest.TryCompleteQueuedPrepaymentOperation :: предоплата отмечена отправленной | ExternalCheckNumber={item.CorrelationId} PrepaymentId={item.PrepaymentId}");
                    }
                    else if (item.FlowType == FiscalOperationFlowType.PrepaymentRefund)
                    {
                        // A prepayment refund needs both the order and the prepayment id. It then
                        // marks the matching unrefunded prepayment as refunded and sent, passing
                        // Data or, if missing, the whole response.
                        if (item.OrderId.HasValue && item.PrepaymentId.HasValue)
                        {
                            var source = db.GetUnrefundedPrepayment(item.OrderId.Value, item.PrepaymentId.Value);
                            if (source != null)
                            {
                                db.MarkPrepaymentRefunded(source.Id, FiscalOperationProcessState.Sent, data ?? responseJson);
                                _logger.Trace(
                                    $"SendAuthRequest.TryCompleteQueuedPrepaymentOperation :: исходная предоплата отмечена возвращённой | SourceId={source.Id} PrepaymentId={source.PrepaymentId}");
                            }
                            else
                            {
                                _logger.Trace(
                                    $"SendAuthRequest.TryCompleteQueuedPrepaymentOperation :: исходная предоплата не найдена | OrderId={item.OrderId} PrepaymentId={item.PrepaymentId}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"SendAuthRequest.TryCompleteQueuedPrepaymentOperation :: не удалось обновить состояние предоплаты: {ex.Message}");
            }
        }

        /// <summary>Вложенный Data.* из полного BaseResponse (как в FiscalResultCache.ResponseJson).</summary>
        private static string TryGetResponseData(string responseJson)
        {
            if (responseJson == null)
                return null;
            // Round-trips through BaseResponse<CheckResponse>, so the result has only the
            // properties CheckResponse defines, whatever request produced the response.
            var baseResponse = responseJson.FromJson<BaseResponse<CheckResponse>>();
            if (baseResponse == null)
                return null;
            var data = baseResponse.Data;
            if (data == null)
                return null;
            return data.ToJson();
        }

        internal static bool IsRetriableBusinessError(int? code)
        {
            // 2 (expired token) and 505 (use another domain) count as retriable, so those queued
            // rows are deferred indefinitely. A null code counts as non-retriable.
            return code == 2 || code == 505;
        }

        private static ResponseErrorInfo TryGetFirstResponseError(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                // Errors that is not an array, is empty, or starts with a non-object all give
                // null. Only the first error is read.
                if (!(root["Errors"] is JArray errors) || !(errors.FirstOrDefault() is JObject first))
                {
                    return null;
                }

                // Code and Text are each null when absent, so a caller can have an error with no
                // code.
                return new ResponseErrorInfo
                {
                    Code = first["Code"]?.Value<int?>(),
                    Text = first["Text"]?.Value<string>()
                };
            }
            catch
            {
                return null;
            }
        }

        private sealed class ResponseErrorInfo
        {
            public int? Code { get; set; }
            public string Text { get; set; }
        }

        private static RequestMetadata ExtractRequestMetadata<TRequest>(TRequest requestBody)
            where TRequest : class, new()
        {
            // Only a CheckRequest carries order, cheque, refund, prepayment and flow data; every
            // other type gets an empty instance.
            if (requestBody is CheckRequest checkRequest)
            {
                return new RequestMetadata
                {
                    OrderId = checkRequest.OrderId,
                    ChequeId = checkRequest.ChequeId,
                    Refund = checkRequest.Refund,
                    PrepaymentId = checkRequest.PrepaymentId,
                    FlowType = checkRequest.FlowType
                };
            }

            return new RequestMetadata();
        }

        private static string GetCorrelationIdFromRequestJson(string requestJson)
        {
            if (string.IsNullOrWhiteSpace(requestJson))
                return null;

            try
            {
                var root = JObject.Parse(requestJson);
                // ExternalCheckNumber is read first and CorrelationId second, the opposite order
                // to GetCorrelationId. Invalid JSON gives null.
                return root["ExternalCheckNumber"]?.Value<string>()
                       ?? root["CorrelationId"]?.Value<string>();
            }
            catch
            {
                return null;
            }
        }

        private static MoneyOperationResponse BuildQueuedMoneyOperationResponse(MoneyOperationRequest request)
        {
            // The placeholder is marked offline and gets the current local time in the same text
            // format as the fiscal cache. Sum is null if the request is null.
            var nowText = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            return new MoneyOperationResponse
            {
                CashboxOfflineMode = true,
                OfflineMode = true,
                DateTime = nowText,
                Sum = request?.Sum
            };
        }

        private void RecordConnectionLost(string callerName, Exception ex)
        {
            // A null exception comes from the queue probe, which only knows that the link is down.
            var message = ex == null ? "Connection lost" : ex.Message;
            _logger.Warn($"SendAuthRequest.{callerName ?? "Unknown"} :: {message}");

            if (_dbContextFactory == null || string.IsNullOrWhiteSpace(_cashBoxNo))
                return;

            try
            {
                using (var db = _dbContextFactory.Create(_cashBoxNo))
                {
                    if (db == null)
                        return;

                    // An open outage has a loss time and no restore time. Inserting only when none
                    // is open keeps repeated failures in one outage to a single row.
                    var open = db.ConnectionDataTable
                        .FirstOrDefault(x => x.LostConnectionDateTime != null && x.RestoreConnectionDateTime == null);

                    if (open == null)
                    {
                        db.Insert(new ConnectionData
                        {
                            LostConnectionDateTime = DateTime.Now,
                            RestoreConnectionDateTime = null
                        });
                    }
                }
            }
            catch (Exception dbEx)
            {
                _logger.Warn($"SendAuthRequest.{callerName ?? "Unknown"} :: не удалось сохранить потерю связи: {dbEx.Message}");
            }
        }

        private void TryMarkConnectionRestored(string callerName)
        {
            try
            {
                // Wrapped so that a database error while closing the outage never fails an HTTP
                // response that already arrived.
                MarkConnectionRestored(callerName);
            }
            catch (Exception ex)
            {
                _logger.Warn($"SendAuthRequest.{callerName ?? "Unknown"} :: не удалось отметить восстановление связи: {ex.Message}");
            }
        }

        private void MarkConnectionRestored(string callerName)
        {
            if (_dbContextFactory == null || string.IsNullOrWhiteSpace(_cashBoxNo))
                return;

            using (var db = _dbContextFactory.Create(_cashBoxNo))
            {
                if (db == null)
                    return;

                // The open row, if there is one, gets its restore time. With no open row nothing
                // happens, so every successful response can call this.
                var open = db.ConnectionDataTable
                    .FirstOrDefault(x => x.LostConnectionDateTime != null && x.RestoreConnectionDateTime == null);

                if (open != null)
                {
                    db.ConnectionDataTable
                        .Where(x => x.Id == open.Id)
                        .Set(x => x.RestoreConnectionDateTime, DateTime.Now)
                        .Update();

                    _logger.Trace($"SendAuthRequest.{callerName ?? "Unknown"} :: связь восстановлена");
                }
            }
        }

        private bool TryCheckConnectionOnce()
        {
            try
            {
                // Probes with the current token and cashbox, using the raw sender, so there is no
                // re-authorization, queueing or domain switching.
                var requestJson = new CashBoxClientInfoRequest
                {
                    Token = _token,
                    CashboxUniqueNumber = _cashBoxNo
                }.ToJson();

                // Only the absence of an exception matters; the response body is discarded.
                SendRawRequestOnce(requestJson, "api-portal/v4/cashbox/client-info", null, null, "CheckConnection");
                return true;
            }
            catch (Exception ex) when (IsConnectionFailure(ex))
            {
                // Only a network error or timeout means offline. Any service error, or a non-JSON
                // answer, still shows the server is reachable, as the next catch notes.
                return false;
            }
            catch
            {
                // ошибка авторизации/сервиса — соединение есть, повторная отправка кэша ниже пройдёт
                return true;
            }
        }

        private static string UpdateTokenInJson(string json, string token)
        {
            // A null or empty body or token leaves the text unchanged.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(token))
                return json;

            try
            {
                var root = JObject.Parse(json);
                // Only a top-level Token property is replaced, and only if the property exists. A
                // property whose value is JSON null still counts, because the indexer returns a
                // null token rather than C# null.
                if (root["Token"] != null)
                {
                    root["Token"] = token;
                    // Re-serialized without indentation, so the replayed body is compact even if
                    // the stored one was formatted.
                    return root.ToString(Formatting.None);
                }
            }
            catch
            {
                // если не JSON — возвращаем как есть
            }

            return json;
        }

        private static string GetCorrelationId(object requestBody)
        {
            if (requestBody == null)
                return null;

            var type = requestBody.GetType();
            // Reflection reads CorrelationId first, then ExternalCheckNumber. Neither property, or
            // a null value, gives null, which the logs show as "n/a".
            var property = type.GetProperty("CorrelationId") ?? type.GetProperty("ExternalCheckNumber");
            return property?.GetValue(requestBody)?.ToString();
        }

        /// <summary>
        /// Проверяет, что ответ является JSON. При ответе в ином формате (напр. HTML 401 от шлюза при
        /// неверном API Key) бросает <see cref="WebKassaUnexpectedResponseException"/> с мягким сообщением.
        /// </summary>
        private void EnsureJsonResponse(HttpResponseMessage response, string responseStr, string logPrefix)
        {
            // JSON-looking text passes through untouched; the checks below run only for other
            // bodies.
            if (LooksLikeJson(responseStr))
                return;

            var statusCode = (int)response.StatusCode;
            _logger.Warn($"{logPrefix} :: ответ не в формате JSON | StatusCode={statusCode}");

            // 401 and 403 use the "request rejected" resource template; every other status uses
            // the "unexpected response" template.
            var template = (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                ? PluginResources.WebKassaRequestRejected
                : PluginResources.WebKassaUnexpectedResponse;

            // The extra text is, in order: the cleaned body, the reason phrase, and the status
            // enum name. An HTML body is therefore replaced by something like the reason phrase.
            var extra = ToDisplayText(responseStr) ?? response.ReasonPhrase ?? response.StatusCode.ToString();

            // The status code and the extra text fill the template's format arguments, and the
            // numeric status also travels in the exception for queue-replay logging.
            throw new WebKassaUnexpectedResponseException(
                string.Format(CultureInfo.CurrentCulture, template, statusCode, extra),
                statusCode);
        }

        private static bool LooksLikeJson(string responseStr)
        {
            var trimmed = responseStr?.TrimStart();
            // Only the first non-space character is checked. "{oops" passes here and fails later
            // in deserialization.
            return !string.IsNullOrEmpty(trimmed) && (trimmed[0] == '{' || trimmed[0] == '[');
        }

        /// <summary>Очищает ответ для вывода пользователю: без HTML, с ограничением длины.</summary>
        private static string ToDisplayText(string responseStr)
        {
            var text = responseStr?.Trim();
            // A body starting with '<', such as HTML or XML, gives null, so callers fall back to
            // the reason phrase.
            if (string.IsNullOrEmpty(text) || text[0] == '<')
                return null;

            // переносим ответ в одну строку, убираем лишние пробелы
            text = string.Join(" ", text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                .TrimEnd('.');

            // Example: a body made only of dots becomes empty after trimming and gives null.
            if (text.Length == 0)
                return null;

            // Example: 250 characters of text become the first 200 plus "…", 201 characters in
            // total.
            if (text.Length > MaxDisplayedResponseLength)
            {
                return text.Substring(0, MaxDisplayedResponseLength) + "…";
            }

            return text;
        }

        /// <summary>Ошибки соединения: DNS/связь (<see cref="HttpRequestException"/>) и таймаут (<see cref="TaskCanceledException"/>).</summary>
        private static bool IsConnectionFailure(Exception ex)
        {
            // HttpRequestException covers DNS and socket failures. TaskCanceledException covers
            // the CancelAfter timeout in the senders.
            if (ex is HttpRequestException || ex is TaskCanceledException)
            {
                return true;
            }

            // Inner exceptions are walked down, so an AggregateException wrapping an
            // HttpRequestException also counts.
            return ex.InnerException != null && IsConnectionFailure(ex.InnerException);
        }

        private static bool ResponseHasErrors(string responseJson)
        {
            // Empty text, invalid JSON, or an Errors value that is missing or not an array all
            // count as no errors.
            if (string.IsNullOrEmpty(responseJson))
            {
                return false;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                var errors = root["Errors"] as JArray;
                return errors != null && errors.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool ResponseHasErrorCode(string responseJson, int code)
        {
            if (string.IsNullOrEmpty(responseJson))
            {
                return false;
            }

            try
            {
                // A Code that cannot be converted to int throws, and the catch turns the whole
                // result into false, even if a later error has the code.
                var root = JObject.Parse(responseJson);
                var errors = root["Errors"] as JArray;
                if (errors == null || errors.Count == 0)
                {
                    return false;
                }

                foreach (var err in errors)
                {
                    var codeToken = err["Code"];
                    if (codeToken != null && codeToken.Value<int>() == code)
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        private static string SanitizeJsonForLog(string json)
        {
            // Blank input is returned as it is.
            if (string.IsNullOrWhiteSpace(json))
                return json;

            try
            {
                // Masks the listed names at any depth, ignoring case. The result is re-serialized
                // with indentation, and text that is not JSON is logged raw.
                var root = JToken.Parse(json);
                MaskJsonPropertyRecursive(root, "Token");
                MaskJsonPropertyRecursive(root, "Password");
                MaskJsonPropertyRecursive(root, "Login");
                MaskJsonPropertyRecursive(root, "CustomerEmail");
                MaskJsonPropertyRecursive(root, "CustomerPhone");
                MaskJsonPropertyRecursive(root, "CustomerXin");
                return root.ToString();
            }
            catch
            {
                return json;
            }
        }

        private static void MaskJsonPropertyRecursive(JToken token, string propertyName)
        {
            if (token == null)
                return;

            if (token.Type == JTokenType.Object)
            {
                // ToList copies the properties first, because values are replaced during the loop.
                foreach (var property in ((JObject)token).Properties().ToList())
                {
                    if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole value is replaced, even an object or array, and it is not
                        // searched further.
                        property.Value = "***";
                    }
                    else
                    {
                        MaskJsonPropertyRecursive(property.Value, propertyName);
                    }
                }
            }
            else if (token.Type == JTokenType.Array)
            {
                foreach (var child in token.Children())
                {
                    MaskJsonPropertyRecursive(child, propertyName);
                }
            }
        }

        /// <summary>
        /// Pairs the parsed envelope with the AlternativeDomainNames header, because the HTTP
        /// response is disposed before the 505 handling reads the domains.
        /// </summary>
        private sealed class RequestResult<TResponse>
        {
            public RequestResult(BaseResponse<TResponse> responseData, IReadOnlyList<string> alternativeDomains)
            {
                ResponseData = responseData;
                AlternativeDomains = alternativeDomains;
            }

            public BaseResponse<TResponse> ResponseData { get; }

            public IReadOnlyList<string> AlternativeDomains { get; }
        }

        private System.Threading.Tasks.Task ResendPendingMessagesLoopAsync(CancellationToken cancellationToken)
        {
            _logger?.Debug("WebKassaHttpClient.ResendPendingMessagesLoopAsync :: цикл отправки очереди запущен.");
            _logger?.Debug("WebKassaHttpClient.ResendPendingMessagesLoopAsync :: цикл отправки очереди завершён.");
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Sent and DeadLettered flag the row as sent. Deferred leaves it for the next flush.
        /// Rejected stops the flush but reports success. ConnectionFailed stops the flush and
        /// reports failure.
        /// </summary>
        private enum CachedSendResult
        {
            Sent = 0,
            Deferred = 1,
            DeadLettered = 2,
            Rejected = 3,
            ConnectionFailed = 4
        }

        /// <summary>
        /// Wait leaves a final-payment row queued for now. DeadLetter means it was copied to the
        /// dead-letter table and is flagged as sent. None lets it be sent.
        /// </summary>
        private enum PrepaymentHold
        {
            None = 0,
            Wait = 1,
            DeadLetter = 2
        }

        public void Dispose()
        {
            // The flag makes a second Dispose do nothing.
            if (_isDisposed)
                return;

            _isDisposed = true;

            _resendCancellation?.Cancel();

            try
            {
                // Waits at most two seconds. The empty catch absorbs the exception that Wait
                // throws for a faulted or cancelled task, so shutdown continues.
                _resendTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }

            // Disposes the HttpClient given to the constructor, so the caller must not use that
            // client afterwards.
            _client.Dispose();
            _resendCancellation?.Dispose();

            GC.SuppressFinalize(this);
        }
    }
}
