/*
 * Synchronous client for a cash-register fiscal web API. It authorizes with an API key, login and
 * password, keeps the returned token, and sends checks, money operations, X/Z reports and lookups
 * as JSON requests through SendAuthRequestInternal. That pipeline refreshes the token after 24
 * hours and re-authorizes once when a response carries error code 2. On code 505 it retries over
 * the domains from the AlternativeDomainNames header. On a connection failure it can pass the
 * request to TryEnqueueFailedRequest and return an offline-style response. Fiscalized checks and
 * outage intervals are stored through the LinqToDB context, and TrySendPendingRequests later
 * replays queued rows in creation order, counting retries and dead-lettering rows that keep
 * failing.
 */
using LinqToDB;
using LinqToDB.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.WebKassaKzPlugin.Helpers;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Sql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Client
{
    internal partial class WebKassaHttpClient : IDisposable
    {
        // Интервал обязательного обновления токена (по требованиям провайдера).
        private static readonly TimeSpan ScheduledTokenRefreshInterval = TimeSpan.FromHours(24);
        // Окно дедупликации повторной переавторизации в сервисе: если токен уже свежий
        // (получен недавно в рамках текущего процесса), не дергаем Authorize повторно.
        private static readonly TimeSpan SessionOpenRefreshCoalesceWindow = TimeSpan.FromMinutes(30);
        // Сколько раз разрешаем «повторную попытку без реавторизации» для не-retriable ошибок.
        // 1 — одна фактическая повторная отправка, после чего отправляем в DLQ.
        private const int MaxNonRetriableRetryCount = 1;

        /// <summary>
        /// Injected HTTP client whose BaseAddress is the default target. Dispose disposes it, so
        /// this instance takes ownership of it.
        /// </summary>
        private readonly HttpClient _client;
        private readonly IPluginLogger _logger;
        /// <summary>
        /// Serializes the queue flush in TrySendPendingRequests with the fiscal-cache lookup in
        /// GetFiscalResultByExternalCheckNumber, so a lookup never runs in the middle of a flush
        /// pass.
        /// </summary>
        private readonly object _queueLock = new object();
        /// <summary>
        /// Guards the read-then-insert and read-then-update of outage rows in RecordConnectionLost
        /// and MarkConnectionRestored, so there is at most one open outage row.
        /// </summary>
        private readonly object _connectionLock = new object();
        /// <summary>
        /// Guards the writes in PersistActiveUrl to _activeBaseUrl and _emergencyUrls.
        /// </summary>
        private readonly object _emergencyUrlsLock = new object();
        /// <summary>
        /// Cancelled in Dispose to stop the resend loop started by the constructor.
        /// </summary>
        private readonly CancellationTokenSource _resendCancellation;
        private readonly Task _resendTask;

        /// <summary>
        /// Set by the first Dispose call so that later calls return at once.
        /// </summary>
        private bool _isDisposed;
        /// <summary>
        /// Optional database context. While it is null, every cache, queue, dead-letter and
        /// connection-log step in this class returns early without doing anything.
        /// </summary>
        private DbContext _dbContext;
        /// <summary>
        /// Sent as Accept-Language on POST requests. SetLanguage replaces it, and a blank value
        /// there yields "kz-KZ".
        /// </summary>
        private string _language = "kz-Kz";
        /// <summary>
        /// Alternative domain that last answered successfully. BuildRequestUri uses it only when
        /// neither a per-call base address nor _baseUrlOverride is set.
        /// </summary>
        private string _activeBaseUrl;
        /// <summary>
        /// Host override set by SetBaseUrl; null when a blank value was passed.
        /// </summary>
        private string _baseUrlOverride;
        /// <summary>
        /// Per-request timeout in seconds. Null means 15 seconds in every send method.
        /// </summary>
        private int? _requestTimeoutSeconds;
        private string _cashBoxNo;
        /// <summary>
        /// Token copied into each outgoing request body. Only a successful AuthorizeInternal
        /// assigns it.
        /// </summary>
        private string _token;
        /// <summary>
        /// API key sent as X-API-KEY when a call passes no key of its own. It is stored only after
        /// a successful authorization.
        /// </summary>
        private string _apiKey;
        /// <summary>
        /// Login and password are kept so that ReauthorizeAndRetry and EnsureTokenFreshBySchedule
        /// can authorize again without the caller.
        /// </summary>
        private string _login;
        private string _password;
        /// <summary>
        /// UTC time of the last successful authorization. The default value means no token has been
        /// obtained yet, and both the 24-hour refresh and the 30-minute coalescing skip in that
        /// case.
        /// </summary>
        private DateTime _tokenReceivedUtc;
        /// <summary>
        /// Every alternative domain that has answered successfully, with no duplicates, in the
        /// order of first success.
        /// </summary>
        private readonly List<string> _emergencyUrls = new List<string>();

        /// <summary>
        /// Requires a non-null client and logger and starts the resend loop task at once, before
        /// any credentials or database context exist.
        /// </summary>
        public WebKassaHttpClient(HttpClient client, IPluginLogger logger)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _resendCancellation = new CancellationTokenSource();
            // The task is kept so Dispose can wait up to two seconds for it after cancelling.
            _resendTask = ResendPendingMessagesLoopAsync(_resendCancellation.Token);
            _logger.Info($"{nameof(WebKassaHttpClient)} :: Соедниение с '{_client.BaseAddress}'");
        }

        // ReSharper disable once InconsistentNaming
        public void Authorization(string apiKey, string login, string password)
        {
            _logger.Debug($"{nameof(WebKassaHttpClient)}.{nameof(Authorization)} :: запущен.");
            // Credentials are stored before the authorize call, so they stay available for later
            // reauthorization even if this attempt throws. The API key itself is stored only
            // inside AuthorizeInternal on success.
            _login = login;
            _password = password;
            AuthorizeInternal(apiKey, login, password);
            _logger.Debug($"{nameof(WebKassaHttpClient)}.{nameof(Authorization)} :: выполнен.");
        }

        /// <summary>
        /// Обновление токена перед первой отправкой чека в новой смене/сессии кассы.
        /// Запоминает учетные данные и пропускает лишний вызов /v4/Authorize, если
        /// токен был получен недавно.
        /// </summary>
        public void RefreshTokenForSessionOpen(string apiKey, string login, string password)
        {
            // The credentials are updated even when reauthorization is skipped, but the API key is
            // not: it stays the one from the last successful authorization.
            _login = login;
            _password = password;
            var lastReceived = _tokenReceivedUtc;
            // Skips only when a token exists, it was actually received in this process, and it is
            // younger than 30 minutes. For example, a token received 10 minutes ago is reused,
            // while one received 45 minutes ago leads to a new /v4/Authorize call.
            if (!string.IsNullOrWhiteSpace(_token)
                && lastReceived != default
                && DateTime.UtcNow - lastReceived < SessionOpenRefreshCoalesceWindow)
            {
                _logger.Info(
                    $"{nameof(WebKassaHttpClient)}.{nameof(RefreshTokenForSessionOpen)} :: skip reauth, token was refreshed recently " +
                    $"| AgeSeconds={(DateTime.UtcNow - lastReceived).TotalSeconds:F0}");
                return;
            }

            // Any failure here, including a connection failure, propagates to the caller because
            // AuthorizeInternal disables queueing.
            AuthorizeInternal(apiKey, login, password);
        }

        /// <summary>
        /// Returns the cashbox list for the current token. The cashBoxNo argument does not affect
        /// the request.
        /// </summary>
        public CashboxesResponse GetCashboxes(string cashBoxNo)
        {
            var requestBody = new CashboxesRequest
            {
                Token = _token
            };

            var data = SendAuthRequest<CashboxesRequest, CashboxesResponse>(requestBody, "api/v4/Cashboxes");

            // A missing list and an empty list are both reported as ArgumentNullException with an
            // empty parameter name, so callers tell them apart only by message.
            if (data.Data.List == null)
            {
                throw new ArgumentNullException("", "В ответе от сервиса отсутствует список касс");
            }

            if (data.Data.List.Any() == false)
            {
                throw new ArgumentNullException("", "В ответе от сервиса список касс пуст");
            }

            return data.Data;
        }

        /// <summary>
        /// Stores the cashbox number that is copied into every later request. It is not validated
        /// here.
        /// </summary>
        public void SetCashbox(string cashBoxNo)
        {
            _cashBoxNo = cashBoxNo;
        }

        /// <summary>
        /// Enables all database-backed behaviour: the fiscal-result cache, the offline queue flush,
        /// the dead-letter table and the connection log.
        /// </summary>
        public void SetDbContext(DbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Returns null for a blank number or when no database context is set, and otherwise the
        /// first cached fiscal result for that external check number.
        /// </summary>
        public FiscalResultCache GetFiscalResultByExternalCheckNumber(string externalCheckNumber)
        {
            if (string.IsNullOrWhiteSpace(externalCheckNumber) || _dbContext == null)
            {
                return null;
            }

            // Taken so that the read does not interleave with a queue flush, which updates the
            // same cache table under this lock.
            lock (_queueLock)
            {
                return _dbContext.FiscalResultCacheTable
                    .FirstOrDefault(x => x.ExternalCheckNumber == externalCheckNumber);
            }
        }

        /// <summary>
        /// The raw value is logged before trimming. A blank value clears the override, and
        /// BuildRequestUri then falls back to the active alternative domain or the client's
        /// BaseAddress.
        /// </summary>
        public void SetBaseUrl(string baseUrl)
        {
            _logger.Info("SetBaseUrl :: Установлен URL '" + baseUrl + "'");
            _baseUrlOverride = string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.Trim();
        }

        public void SetLanguage(string language)
        {
            _language = string.IsNullOrWhiteSpace(language) ? "kz-KZ" : language.Trim();
        }

        /// <summary>
        /// Null restores the 15-second default. The value is read on every send, so it applies to
        /// the next request.
        /// </summary>
        public void SetRequestTimeoutSeconds(int? seconds)
        {
            _requestTimeoutSeconds = seconds;
        }

        /// <summary>
        /// Cash-in or cash-out operation on the current cashbox. When the connection fails and the
        /// request is queued, the caller gets an offline-style MoneyOperationResponse instead of an
        /// exception.
        /// </summary>
        public MoneyOperationResponse MoneyOperation(EnumMoneyOperationType operationType, decimal sum, string externalChequeNumber)
        {
            var requestBody = new MoneyOperationRequest
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo,
                OperationType = operationType,
                Sum = sum,
                ExternalCheckNumber = externalChequeNumber
            };

            // The send goes through the full pipeline: scheduled token refresh, reauthorization on
            // code 2, alternative domains on code 505, and queueing on connection failure.
            return SendAuthRequest<MoneyOperationRequest, MoneyOperationResponse>(requestBody, "api/v4/MoneyOperation").Data;
        }

        /// <summary>
        /// Health check that returns false on any exception, including business errors such as an
        /// expired token. It never reauthorizes, switches domain or queues.
        /// </summary>
        public bool CheckConnection()
        {
            var requestBody = new CashBoxClientInfoRequest
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo
            };

            try
            {
                // A connection failure is still recorded as a lost connection before it is caught
                // below, and a parsed response of any kind closes an open outage row inside
                // SendRequestOnce.
                SendAuthRequestInternal<CashBoxClientInfoRequest, CashBoxClientInfoResponse>(
                    requestBody,
                    "api-portal/v4/cashbox/client-info",
                    null,
                    null,
                    allowReauthorization: false,
                    allowAlternativeDomains: false,
                    callerName: nameof(CheckConnection),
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
        /// X and Z reports use the same request body shape and differ only in the endpoint path.
        /// </summary>
        public ZXReportResponse GetXReport()
        {
            var request = new ZXReportRequest
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo
            };
            return SendAuthRequest<ZXReportRequest, ZXReportResponse>(request, "api/v4/XReport").Data;
        }

        public ZXReportResponse GetZReport()
        {
            var request = new ZXReportRequest
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo
            };
            return SendAuthRequest<ZXReportRequest, ZXReportResponse>(request, "api/v4/ZReport").Data;
        }

        /// <summary>
        /// Overwrites the request's token and cashbox number with the client's current values, so
        /// the caller's values for them are ignored.
        /// </summary>
        public CheckResponse SendCheck(CheckRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            request.Token = _token;
            request.CashboxUniqueNumber = _cashBoxNo;
            // On a queued connection failure, the result is a synthetic CheckResponse with
            // CashboxOfflineMode set, built by BuildQueuedCheckResponse.
            return SendAuthRequest<CheckRequest, CheckResponse>(request, "api/v4/check").Data;
        }

        /// <summary>
        /// The default paperKind of 3 is passed through to the request unchanged.
        /// </summary>
        public TicketPrintFormatResponse GetTicketPrintFormat(string externalCheckNumber, int paperKind = 3)
        {
            if (string.IsNullOrWhiteSpace(externalCheckNumber))
            {
                throw new ArgumentNullException(nameof(externalCheckNumber));
            }

            var request = new TicketPrintFormatRequest
            {
                Token = _token,
                CashboxUniqueNumber = _cashBoxNo,
                ExternalCheckNumber = externalCheckNumber,
                PaperKind = paperKind
            };

            return SendAuthRequest<TicketPrintFormatRequest, TicketPrintFormatResponse>(request, "api/v4/Ticket/PrintFormat").Data;
        }

        public TicketGroupUrlResponse GetTicketGroupUrl(string externalLinkId)
        {
            if (string.IsNullOrWhiteSpace(externalLinkId))
            {
                throw new ArgumentNullException(nameof(externalLinkId));
            }

            // Метод идемпотентен (GET), поэтому в случае недоступности запрос не ставится в очередь.
            var escapedExternalLinkId = Uri.EscapeDataString(externalLinkId);
            // The identifier is URI-escaped, so characters such as '&' or '=' cannot break the
            // query string.
            var requestUrl = $"api-history/v4/Ticket/GetTicketGroupUrl?ExternalLinkId={escapedExternalLinkId}";

            // Goes through SendGetRequest, which has no reauthorization, alternative-domain or
            // queue handling; any error response throws.
            return SendGetRequest<TicketGroupUrlResponse>(
                requestUrl,
                nameof(GetTicketGroupUrl)).Data;
        }

        /// <summary>
        /// Standard entry point for business calls, with every recovery path enabled. callerName is
        /// filled automatically with the public method's name for logs and queue metadata.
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
                callerName: callerName,
                processQueue: true,
                enqueueOnConnectionFailure: true);
        }

        /// <summary>
        /// Core pipeline. The order is: scheduled token refresh, one send, handling of connection
        /// failure, then code 505 (alternative domains), code 2 (single reauthorization), any other
        /// error (throw), empty data (throw), and finally the local save of fiscalized checks. The
        /// flags let nested calls such as the reauthorization retry and AuthorizeInternal turn
        /// recovery paths off, which keeps each call to at most one reauthorization.
        /// </summary>
        private BaseResponse<TResponse> SendAuthRequestInternal<TRequest, TResponse>(
            TRequest requestBody,
            string url,
            string baseAddress,
            string apiKey,
            bool allowReauthorization,
            bool allowAlternativeDomains,
            string callerName,
            bool processQueue,
            bool enqueueOnConnectionFailure)
            where TRequest : class, new()
            where TResponse : class, new()
        {
            var effectiveCallerName = callerName ?? "Unknown";
            // May call AuthorizeInternal, which re-enters this method for the Authorize URL. That
            // nested call returns at once from the schedule check because the URL contains
            // "/Authorize".
            EnsureTokenFreshBySchedule(url, effectiveCallerName);
            _logger.Debug(
                $"SendAuthRequest.{effectiveCallerName} :: start | Url={url} CorrelationId={GetCorrelationId(requestBody) ?? "n/a"} " +
                $"AllowReauth={allowReauthorization} AllowAltDomains={allowAlternativeDomains} " +
                $"ProcessQueue={processQueue} EnqueueOnFailure={enqueueOnConnectionFailure}");

            // Connection failure не реавторизуется (новый токен при отсутствии связи бесполезен).
            // Вместо этого кладем запрос в очередь, если это разрешено.
            RequestResult<TResponse> result;
            // Only this first send is wrapped. Exceptions from the alternative-domain sends or the
            // reauthorization retry below are not handled by this catch.
            try
            {
                result = SendRequestOnce<TRequest, TResponse>(
                    requestBody,
                    url,
                    baseAddress,
                    apiKey,
                    callerName);
            }
            catch (Exception ex) when (IsConnectionFailure(ex))
            {
                // Opens an outage row if none is open yet. This happens whether or not the request
                // is queued.
                RecordConnectionLost(callerName, ex);

                var queued = false;
                // Example: SendCheck with the network down enqueues the request; CheckConnection
                // and AuthorizeInternal pass false, so they only record the outage and rethrow.
                if (enqueueOnConnectionFailure)
                {
                    queued = TryEnqueueFailedRequest(requestBody, url, callerName);
                }

                if (queued)
                {
                    // A synthetic success is returned only for a queued CheckRequest sent to a URL
                    // containing "check" and expecting CheckResponse. Any other queued request
                    // still rethrows, so its caller sees the failure even though the request was
                    // stored.
                    if (requestBody is CheckRequest checkRequestForQueue &&
                        typeof(TResponse) == typeof(CheckResponse) &&
                        url != null &&
                        url.IndexOf("check", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var queuedResponse = BuildQueuedCheckResponse(checkRequestForQueue);

                        _logger.Info(
                            $"SendAuthRequest.{effectiveCallerName} :: чек в очереди, возврат оффлайн-подобного ответа | " +
                            $"ExternalCheckNumber={GetCorrelationId(requestBody)}");

                        return new BaseResponse<TResponse>
                        {
                            Data = (TResponse)(object)queuedResponse
                        };
                    }

                    // Same rule for money operations: the URL must contain "MoneyOperation" and
                    // the response type must match before the offline-style response is returned.
                    if (requestBody is MoneyOperationRequest moneyOperationRequestForQueue &&
                        typeof(TResponse) == typeof(MoneyOperationResponse) &&
                        url != null &&
                        url.IndexOf("MoneyOperation", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var queuedResponse = BuildQueuedMoneyOperationResponse(moneyOperationRequestForQueue);

                        _logger.Info(
                            $"SendAuthRequest.{effectiveCallerName} :: внесение/изъятие в очереди, возврат оффлайн-подобного ответа | " +
                            $"ExternalCheckNumber={GetCorrelationId(requestBody)}");

                        return new BaseResponse<TResponse>
                        {
                            Data = (TResponse)(object)queuedResponse
                        };
                    }
                }

                // Rethrows the original exception with its stack trace when queueing is off,
                // failed, or the request type has no offline-style response.
                throw;
            }

            // Covers a body that deserialized to null.
            if (result.ResponseData == null)
            {
                throw new InvalidOperationException("Ответ от сервера не распознан.");
            }

            // Code 505 is matched anywhere in the Errors list. The domains come from the
            // AlternativeDomainNames header of this same response.
            if (HasErrorCode(result.ResponseData, 505))
            {
                // Nested calls that disable alternative domains surface code 505 as an
                // InvalidOperationException built from the first error.
                if (allowAlternativeDomains == false)
                {
                    throw CreateWebKassaException(result.ResponseData);
                }

                // The answer of the alternative domain goes through the checks and the local save
                // below.
                result = new RequestResult<TResponse>(SendUsingAlternativeDomains<TRequest, TResponse>(
                    requestBody,
                    url,
                    result.AlternativeDomains,
                    apiKey,
                    allowReauthorization,
                    callerName), null);
            }

            // After a successful alternative-domain call this check still runs, but that path
            // already handled code 2 or threw on it.
            if (HasErrorCode(result.ResponseData, 2))
            {
                if (allowReauthorization == false)
                {
                    throw CreateWebKassaException(result.ResponseData);
                }

                // Returns the retry's result directly, so the fiscal save below is done by the
                // nested SendAuthRequestInternal call rather than here.
                return ReauthorizeAndRetry<TRequest, TResponse>(
                    requestBody,
                    url,
                    baseAddress,
                    apiKey,
                    allowAlternativeDomains,
                    callerName);
            }

            // Any remaining error code is turned into an exception carrying only the first error's
            // code and text.
            if (HasErrors(result.ResponseData))
            {
                throw CreateWebKassaException(result.ResponseData);
            }

            // A response without errors but also without Data is treated as a failure.
            if (result.ResponseData?.Data == null)
            {
                throw new ArgumentNullException("", "В ответе от сервиса WebKassa пришел пустой ответ");
            }

            // Runs only for successful online check responses; queued checks returned earlier.
            if (requestBody is CheckRequest successfulCheckRequest &&
                result.ResponseData.Data is CheckResponse successfulCheckResponse &&
                url != null &&
                url.IndexOf("check", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The check is already fiscalized here, so a failed local save is only logged.
                try
                {
                    TrySaveImmediateFiscalResult(successfulCheckRequest, successfulCheckResponse);
                    TryMergeReceiptContextFromCheckResponse(successfulCheckResponse, successfulCheckRequest.CashboxUniqueNumber);
                }
                catch (Exception ex)
                {
                    _logger.Warn($"SendAuthRequest.{effectiveCallerName} :: failed to save the result of a successful check | ExternalCheckNumber={successfulCheckRequest.ExternalCheckNumber} Message={ex.Message}");
                }
            }
            _logger.Debug(
                $"SendAuthRequest.{effectiveCallerName} :: success | Url={url} CorrelationId={GetCorrelationId(requestBody) ?? "n/a"}");
            // Returns the whole envelope; the public wrappers unwrap Data.
            return result.ResponseData;
        }

        /// <summary>
        /// Разовая попытка отправить запрос — без retry и без очереди. При
        /// connection failure пробрасывает исключение наружу; вызывающий код
        /// (SendAuthRequestInternal) решит, сходить ли на альтернативный домен
        /// WebKassa, переавторизоваться или добавить запрос в очередь.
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
            // One POST with no error interpretation. It throws only for null input, a missing API
            // key, an empty body, or transport and timeout failures, and returns the parsed
            // envelope together with any alternative domains.
            var effectiveCallerName = "SendAuthRequest." + (callerName ?? "Unknown");
            _logger.Trace($"{effectiveCallerName} :: started");

            // Checked before any network activity, so nothing is logged as a lost connection for a
            // null body.
            if (requestBody == null)
            {
                throw new InvalidOperationException("Параметры запроса пусты");
            }

            // The token source is disposed when the method ends. A timeout cancels SendAsync, and
            // IsConnectionFailure treats the resulting TaskCanceledException as a lost connection.
            using (var requestCancellation = new CancellationTokenSource())
            {
                // For example, SetRequestTimeoutSeconds(30) gives a 30-second limit, while null
                // gives 15 seconds.
                requestCancellation.CancelAfter(TimeSpan.FromSeconds(_requestTimeoutSeconds ?? 15));
                // The log line below receives a masked copy made by SanitizeJsonForLog; the body
                // sent over the network is this unmasked JSON.
                var requestJson = JsonExtension.ToJson(requestBody);

                _logger.Trace($"{effectiveCallerName} :: Path {url}");
                _logger.Trace($"{effectiveCallerName} :: >>> {SanitizeJsonForLog(requestJson)}");

                using (var content = new StringContent(requestJson, Encoding.UTF8, "application/json"))
                {
                    // The URI is resolved on every send, so a domain switch recorded by
                    // PersistActiveUrl affects the very next request.
                    var uri = BuildRequestUri(url, baseAddress);
                    var request = new HttpRequestMessage
                    {
                        Content = content,
                        Method = HttpMethod.Post,
                        RequestUri = uri
                    };

                    if (!string.IsNullOrWhiteSpace(_language))
                    {
                        request.Headers.TryAddWithoutValidation("Accept-Language", _language);
                    }

                    // A key passed by the caller (AuthorizeInternal passes the one being
                    // authorized) takes precedence over the stored key.
                    var effectiveApiKey = string.IsNullOrEmpty(apiKey) ? _apiKey : apiKey;
                    if (string.IsNullOrEmpty(effectiveApiKey))
                    {
                        throw new InvalidOperationException("API Key не задан.");
                    }
                    request.Headers.Add("X-API-KEY", effectiveApiKey);

                    // Blocks the calling thread until the response headers arrive or the timeout
                    // fires; ConfigureAwait(false) keeps the continuation off any captured
                    // synchronization context.
                    var response = _client
                        .SendAsync(request, requestCancellation.Token)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();

                    try
                    {
                        _logger.Trace($"{effectiveCallerName} :: Status code {response.StatusCode}");

                        // The HTTP status code is only logged. Any non-empty body, including one
                        // from an error status, is parsed as a response envelope.
                        var json = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        if (string.IsNullOrEmpty(json))
                        {
                            throw new InvalidOperationException("Ответ от сервера пустой");
                        }

                        _logger.Trace($"{effectiveCallerName} :: <<< {SanitizeJsonForLog(json)}");

                        // Deserialization exceptions are not caught here and propagate to the
                        // caller.
                        var data = json.FromJson<BaseResponse<TResponse>>();
                        var alternativeDomains = GetAlternativeDomains(response);
                        // Any parsed response, even one carrying business errors, closes the open
                        // outage row.
                        MarkConnectionRestored(callerName);
                        return new RequestResult<TResponse>(data, alternativeDomains);
                    }
                    finally
                    {
                        // Disposing the response releases the connection even when reading or
                        // parsing throws.
                        response?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// GET variant used for idempotent lookups. It sends no Accept-Language header, always uses
        /// the stored API key, and performs its own null, error and empty-data checks.
        /// </summary>
        private BaseResponse<TResponse> SendGetRequest<TResponse>(
            string url,
            string callerName)
            where TResponse : class, new()
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                throw new InvalidOperationException("URL запроса пуст.");
            }

            using (var requestCancellation = new CancellationTokenSource())
            {
                // Same timeout rule as the POST path. The URL still goes through BuildRequestUri,
                // so host overrides and the active alternative domain apply.
                requestCancellation.CancelAfter(TimeSpan.FromSeconds(_requestTimeoutSeconds ?? 15));
                var uri = BuildRequestUri(url, null);

                using (var request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = uri
                })
                {
                    // Unlike the POST path, there is no per-call key, so the client must already
                    // be authorized.
                    var effectiveApiKey = _apiKey;
                    if (string.IsNullOrEmpty(effectiveApiKey))
                    {
                        throw new InvalidOperationException("API Key не задан.");
                    }

                    request.Headers.Add("X-API-KEY", effectiveApiKey);

                    _logger.Trace($"{nameof(SendAuthRequest)}.{callerName ?? "Unknown"} :: Path {url}");

                    var response = _client
                        .SendAsync(request, requestCancellation.Token)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();

                    try
                    {
                        // As in the POST path, the status code is not inspected: an empty or
                        // whitespace body throws, and anything else is parsed.
                        var json = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        if (string.IsNullOrWhiteSpace(json))
                        {
                            throw new InvalidOperationException("Ответ от сервера пустой");
                        }

                        _logger.Trace($"{nameof(SendAuthRequest)}.{callerName ?? "Unknown"} :: <<< {SanitizeJsonForLog(json)}");

                        var data = json.FromJson<BaseResponse<TResponse>>();
                        if (data == null)
                        {
                            throw new InvalidOperationException("Ответ от сервера не распознан.");
                        }

                        // Code 2 and code 505 are treated like any other error here: they throw
                        // without reauthorization or domain switching.
                        if (HasErrors(data))
                        {
                            throw CreateWebKassaException(data);
                        }

                        if (data.Data == null)
                        {
                            throw new ArgumentNullException("", "В ответе от сервиса WebKassa пришел пустой ответ");
                        }

                        // Marked only after all checks pass, so an error response from a GET
                        // leaves an open outage row open.
                        MarkConnectionRestored(callerName);
                        return data;
                    }
                    finally
                    {
                        response?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Performs exactly one reauthorization with the stored credentials, then repeats the
        /// request with reauthorization and queueing disabled.
        /// </summary>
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
            // Uses the stored API key rather than the per-call one, so the client must have been
            // authorized once before.
            if (string.IsNullOrEmpty(_apiKey) || string.IsNullOrEmpty(_login) || string.IsNullOrEmpty(_password))
            {
                throw new InvalidOperationException("Невозможно переавторизоваться: отсутствуют учетные данные.");
            }

            _logger.Trace($"{nameof(SendAuthRequest)}.{callerName ?? "Unknown"} :: Token expired, reauthorizing.");
            // Updates _token and _tokenReceivedUtc. A failure here, including a connection
            // failure, propagates without queueing.
            AuthorizeInternal(_apiKey, _login, _password);
            // The request body was built with the old token, so it is rewritten in place via
            // reflection before the resend.
            TryUpdateToken(requestBody, _token);

            // Passing allowReauthorization false means a second code 2 on the retry throws instead
            // of looping.
            return SendAuthRequestInternal<TRequest, TResponse>(
                requestBody,
                url,
                baseAddress,
                apiKey,
                allowReauthorization: false,
                allowAlternativeDomains: allowAlternativeDomains,
                callerName: callerName,
                processQueue: false,
                enqueueOnConnectionFailure: false);
        }

        /// <summary>
        /// Tries the header-supplied domains in order. It returns the first response that is not
        /// 505 and has no other errors, and that domain becomes the active base URL.
        /// </summary>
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
            // Returning 505 without the header ends the call with an exception.
            if (alternativeDomains == null || alternativeDomains.Count == 0)
            {
                throw new InvalidOperationException("AlternativeDomainNames отсутствует в ответе WebKassa.");
            }

            // Blank entries are skipped. Each domain is trimmed before it is used as the base
            // address.
            foreach (var domain in alternativeDomains)
            {
                if (string.IsNullOrWhiteSpace(domain))
                {
                    continue;
                }

                var trimmedDomain = domain.Trim();
                _logger.Trace($"{nameof(SendAuthRequest)}.{callerName ?? "Unknown"} :: Alternative domain {trimmedDomain}");

                // A connection failure on any domain propagates out of the loop, so later domains
                // are not tried.
                var result = SendRequestOnce<TRequest, TResponse>(
                    requestBody,
                    url,
                    trimmedDomain,
                    apiKey,
                    callerName);

                // A null envelope or another 505 moves on to the next domain.
                if (result.ResponseData == null)
                {
                    continue;
                }

                if (HasErrorCode(result.ResponseData, 505))
                {
                    continue;
                }

                // Reauthorizes against the domain that just answered, with alternative domains
                // disabled for the retry. When reauthorization is off, code 2 falls through to the
                // error check below and throws.
                if (HasErrorCode(result.ResponseData, 2) && allowReauthorization)
                {
                    return ReauthorizeAndRetry<TRequest, TResponse>(
                        requestBody,
                        url,
                        trimmedDomain,
                        apiKey,
                        allowAlternativeDomains: false,
                        callerName: callerName);
                }

                // A business error from a reachable domain stops the loop at once; the remaining
                // domains are not tried.
                if (HasErrors(result.ResponseData))
                {
                    throw CreateWebKassaException(result.ResponseData);
                }

                // Only a clean response switches the active base URL, which later requests then
                // use through BuildRequestUri.
                PersistActiveUrl(trimmedDomain, callerName);
                return result.ResponseData;
            }

            // Reached when every domain was blank, returned a null envelope, or returned 505
            // again.
            throw new InvalidOperationException("Не удалось выполнить запрос по альтернативным доменам WebKassa.");
        }

        /// <summary>
        /// Makes the domain the default host for later requests and records it in the emergency
        /// list without duplicates. The list is written under its lock, and the switch is logged at
        /// Info level.
        /// </summary>
        private void PersistActiveUrl(string domain, string callerName)
        {
            lock (_emergencyUrlsLock)
            {
                _activeBaseUrl = domain;
                if (!_emergencyUrls.Contains(domain))
                {
                    _emergencyUrls.Add(domain);
                }
            }

            _logger.Info($"SendAuthRequest.{callerName ?? "Unknown"} :: Active base URL switched to '{domain}'");
        }

        /// <summary>
        /// Obtains a token with the given credentials and, only on success, stores the token, its
        /// receive time and the API key.
        /// </summary>
        private void AuthorizeInternal(string apiKey, string login, string password)
        {
            var request = new AuthorizationRequest
            {
                Login = login,
                Password = password
            };

            // Reauthorization is off so that a code 2 from the authorize endpoint cannot recurse,
            // and queueing is off. Code 505 is still followed to alternative domains.
            var response = SendAuthRequestInternal<AuthorizationRequest, AuthorizationResponse>(
                request,
                "api/v4/Authorize",
                null,
                apiKey,
                false,
                true,
                nameof(Authorization),
                processQueue: false,
                enqueueOnConnectionFailure: false);

            // A response without an exception but with an empty token fails here, and the previous
            // token stays in place.
            if (string.IsNullOrEmpty(response?.Data?.Token))
            {
                throw new ArgumentNullException("", "В ответе от сервиса пришел пустой токен");
            }

            _token = response.Data.Token;
            _tokenReceivedUtc = DateTime.UtcNow;
            _apiKey = apiKey;
        }

        /// <summary>
        /// Reauthorizes before a request once the current token is 24 hours old or older. For
        /// example, a token received 24 hours and 1 minute ago is refreshed, while one received 23
        /// hours ago is kept.
        /// </summary>
        private void EnsureTokenFreshBySchedule(string url, string callerName)
        {
            // Any missing credential or token disables the scheduled refresh; the request then
            // goes out with whatever token it carries.
            if (string.IsNullOrWhiteSpace(_token) ||
                string.IsNullOrWhiteSpace(_apiKey) ||
                string.IsNullOrWhiteSpace(_login) ||
                string.IsNullOrWhiteSpace(_password))
            {
                return;
            }

            // Prevents the refresh from recursing when AuthorizeInternal itself calls
            // SendAuthRequestInternal with the Authorize URL.
            if (url != null && url.IndexOf("/Authorize", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            var lastReceived = _tokenReceivedUtc;
            if (lastReceived == default)
            {
                return;
            }

            // Elapsed time is measured in UTC, so local clock changes such as daylight-saving
            // shifts do not move the deadline.
            if (DateTime.UtcNow - lastReceived < ScheduledTokenRefreshInterval)
            {
                return;
            }

            _logger.Info($"SendAuthRequest.{callerName ?? "Unknown"} :: token lifetime exceeded 24h, refreshing token.");
            AuthorizeInternal(_apiKey, _login, _password);
        }

        /// <summary>
        /// Resolves a relative API path against the client's BaseAddress, then swaps in another
        /// scheme, host and port if one is chosen. The precedence is: the per-call base address,
        /// then _baseUrlOverride, then _activeBaseUrl.
        /// </summary>
        private Uri BuildRequestUri(string url, string baseAddress)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException("URL запроса пуст.");
            }

            var baseUri = _client.BaseAddress ?? throw new InvalidOperationException("BaseAddress не задан.");
            var relativeUri = new Uri(baseUri, url);

            var hostOverride = !string.IsNullOrWhiteSpace(baseAddress)
                ? baseAddress
                : !string.IsNullOrWhiteSpace(_baseUrlOverride)
                    ? _baseUrlOverride
                    : _activeBaseUrl;
            // With no override, the resolved BaseAddress URI is used unchanged.
            if (string.IsNullOrWhiteSpace(hostOverride))
            {
                return relativeUri;
            }

            // Only scheme, host and port are replaced. The path and query come from the relative
            // URI, so any path inside the override value is ignored.
            var builder = new UriBuilder(relativeUri);
            if (Uri.TryCreate(hostOverride, UriKind.Absolute, out var parsedAbsolute))
            {
                builder.Scheme = parsedAbsolute.Scheme;
                builder.Host = parsedAbsolute.Host;
                builder.Port = parsedAbsolute.IsDefaultPort ? -1 : parsedAbsolute.Port;
            }
            else
            {
                // Fallback-домен может прийти без схемы (например 'locals-pk.webkassa.kz').
                builder.Host = hostOverride.Trim();
                // A bare host keeps the base scheme and drops any explicit base port.
                builder.Port = -1;
            }

            return builder.Uri;
        }

        /// <summary>
        /// Null-safe: a null envelope or a null Errors list means the code is absent. Any matching
        /// entry counts, not only the first.
        /// </summary>
        private static bool HasErrorCode<TResponse>(BaseResponse<TResponse> responseData, int code)
        {
            return responseData?.Errors != null && responseData.Errors.Any(x => x.Code == code);
        }

        /// <summary>
        /// An empty Errors list counts as success.
        /// </summary>
        private static bool HasErrors<TResponse>(BaseResponse<TResponse> responseData)
        {
            return responseData?.Errors != null && responseData.Errors.Count > 0;
        }

        /// <summary>
        /// Builds an InvalidOperationException from the first error only; further errors in the
        /// list are not included in the message.
        /// </summary>
        private Exception CreateWebKassaException<TResponse>(BaseResponse<TResponse> responseData)
        {
            if (responseData?.Errors == null || responseData.Errors.Count == 0)
            {
                return new InvalidOperationException("Неизвестная ошибка WebKassa.");
            }

            var error = responseData.Errors.First();
            var message = string.IsNullOrEmpty(error.Text)
                ? $"Ошибка WebKassa. Код {error.Code}"
                : $"Ошибка WebKassa. Код {error.Code}: {error.Text}";

            return new InvalidOperationException(message);
        }

        /// <summary>
        /// Reads the AlternativeDomainNames response header, which may occur several times and hold
        /// comma-separated values. For example, "a.example, b.example" gives two trimmed entries,
        /// and a missing header gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> GetAlternativeDomains(HttpResponseMessage response)
        {
            if (response == null)
            {
                return Array.Empty<string>();
            }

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

        /// <summary>
        /// Rewrites a writable string property named Token via reflection. Bodies without such a
        /// property, and a null body or token, are left unchanged.
        /// </summary>
        private void TryUpdateToken<TRequest>(TRequest requestBody, string token)
            where TRequest : class, new()
        {
            if (requestBody == null || string.IsNullOrEmpty(token))
            {
                return;
            }

            var tokenProperty = requestBody.GetType().GetProperty("Token");
            if (tokenProperty == null || !tokenProperty.CanWrite)
            {
                return;
            }

            if (tokenProperty.PropertyType == typeof(string))
            {
                tokenProperty.SetValue(requestBody, token);
            }
        }

        /// <summary>
        /// Отправляет ожидающие запросы с учетом:
        /// — TTL (72 часа): более старые записи не отправляются;
        /// — порядка создания записей;
        /// — остановки на connection failure без инкремента RetryCount;
        /// — переноса в dead-letter только на фатальных бизнес-ошибках
        ///   после лимита <see cref="MaxNonRetriableRetryCount"/>.
        /// Возвращает false, если связь недоступна.
        /// </summary>
        internal bool TrySendPendingRequests(string callerName)
        {
            // With no database context or no token the queue is not touched, and true is returned,
            // meaning nothing indicates a lost connection.
            if (_dbContext == null)
            {
                return true;
            }

            if (string.IsNullOrEmpty(_token))
            {
                return true;
            }

            // Uses a placeholder URL that never contains "/Authorize", so the 24-hour refresh
            // applies. An exception from that refresh propagates before any queue work.
            EnsureTokenFreshBySchedule("queue/flush", callerName);

            // Only one flush runs at a time, and cache lookups wait for it to finish.
            lock (_queueLock)
            {
                // A probe request runs first, so one connection failure stops the whole pass
                // without touching any row's RetryCount.
                if (!TryCheckConnectionOnce())
                {
                    // connection failure — не трогаем RetryCount, ждем следующего цикла.
                    RecordConnectionLost(callerName, null);
                    return false;
                }

                // Local time is used, matching the DateTime.Now timestamps written into the rows.
                // A row created 73 hours ago is no longer selected, and since it is never marked
                // sent it stays in the table.
                var ttlThreshold = DateTime.Now.AddHours(-72);

                // The list is materialized before sending, so rows queued during this pass wait
                // for the next flush.
                var pending = _dbContext.RequestCacheTable
                    .Where(x => !x.IsSent && x.CreatedDateTime >= ttlThreshold)
                    .OrderBy(x => x.CreatedDateTime)
                    .ToList();

                // Rows are sent oldest first. A Deferred row does not block later rows, so after a
                // business error later rows can reach the server before the deferred one.
                foreach (var item in pending)
                {
                    var result = TrySendCachedRequest(item, callerName);
                    // Stops at the first connection failure, leaving that row and all later rows
                    // for the next pass, in their original order.
                    if (result == CachedSendResult.ConnectionFailed)
                    {
                        return false;
                    }

                    // Sent / DeadLettered — помечаем как обработанный,
                    // чтобы не перепроверять во избежание зацикливания.
                    if (result == CachedSendResult.Sent || result == CachedSendResult.DeadLettered)
                    {
                        _dbContext.RequestCacheTable
                            .Where(x => x.Id == item.Id)
                            .Set(x => x.IsSent, true)
                            .Update();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Одна попытка отправки элемента очереди с различением retriable/non-retriable.
        /// Возвращает:
        ///  Sent — успешно (или дубликат код 14 → считаем как Sent);
        ///  Deferred — не отправлено, но запись остаётся в очереди (бизнес-ошибка в пределах лимита или retriable);
        ///  DeadLettered — перемещено в DLQ;
        ///  ConnectionFailed — связь пропала, далее в этом цикле не пробуем.
        /// </summary>
        private CachedSendResult TrySendCachedRequest(RequestCache item, string callerName)
        {
            // Only connection failures are converted to a result. Any other exception, such as a
            // database error, propagates and ends the whole flush pass.
            try
            {
                // The stored body keeps the token it had when queued, so the current token is
                // swapped into the JSON before sending. The stored row itself is not changed.
                var requestJson = UpdateTokenInJson(item.RequestBodyJson, _token);
                // The attempt time is written before sending, so it is updated even when the send
                // then fails on the connection and RetryCount stays unchanged.
                _dbContext.RequestCacheTable
                    .Where(x => x.Id == item.Id)
                    .Set(x => x.LastAttemptDateTime, DateTime.Now)
                    .Update();

                // Raw send: the response is returned as a string, and there is no reauthorization,
                // alternative-domain handling or queueing here. The stored method name, when
                // present, is used for logging.
                var responseJson = SendRawRequestOnce(
                    requestJson,
                    item.Url,
                    null,
                    null,
                    item.MethodName ?? callerName);

                // Code 14 anywhere in the Errors list means the server already has this request,
                // so the row is finished as sent. Prepayment completion still runs, but no fiscal
                // result is saved.
                if (ResponseHasErrorCode(responseJson, 14))
                {
                    _logger.Debug($"SendAuthRequest.{callerName ?? "Unknown"} :: Cached request duplicate (code 14), treating as sent");
                    TryCompleteQueuedPrepaymentOperation(item, responseJson);
                    return CachedSendResult.Sent;
                }

                if (ResponseHasErrors(responseJson))
                {
                    // Retry classification uses only the first error's code. A missing or
                    // unparseable code becomes null, which counts as non-retriable.
                    var errorInfo = TryGetFirstResponseError(responseJson);
                    var errorCode = errorInfo?.Code;
                    var isRetriable = IsRetriableBusinessError(errorCode);

                    // Increment RetryCount только на попытках, доставленных серверу.
                    var nextRetryCount = item.RetryCount + 1;
                    // This counter advances only when the server actually answered with an error,
                    // never on connection failures.
                    _dbContext.RequestCacheTable
                        .Where(x => x.Id == item.Id)
                        .Set(x => x.RetryCount, nextRetryCount)
                        .Set(x => x.LastAttemptDateTime, DateTime.Now)
                        .Update();

                    // Retriable (2, 505) — всегда остаётся в очереди для следующего цикла.
                    // Non-retriable — после лимита идёт в DLQ.
                    if (!isRetriable && nextRetryCount > MaxNonRetriableRetryCount)
                    {
                        // Example: a row with RetryCount 0 failing with any code other than 2 or
                        // 505 becomes 1 and is deferred; its next failure makes it 2, which
                        // exceeds the limit of 1, so it is dead-lettered. Codes 2 and 505 are
                        // deferred on every pass until the row ages past 72 hours.
                        MoveToDeadLetter(item, responseJson, errorCode, errorInfo?.Text, nextRetryCount);
                        _logger.Warn($"SendAuthRequest.{callerName ?? "Unknown"} :: Cached request moved to DLQ | Code={errorCode}");
                        return CachedSendResult.DeadLettered;
                    }

                    _logger.Warn(
                        $"SendAuthRequest.{callerName ?? "Unknown"} :: Cached request deferred | Code={errorCode} Retry={nextRetryCount} Retriable={isRetriable}");
                    return CachedSendResult.Deferred;
                }

                // Falls back to ExternalCheckNumber, then CorrelationId, read from the stored JSON
                // when the row has no correlation id.
                var correlationId = string.IsNullOrWhiteSpace(item.CorrelationId)
                    ? GetCorrelationIdFromRequestJson(item.RequestBodyJson)
                    : item.CorrelationId;
                // Check replies update the fiscal-result cache to a final state. Other queued
                // requests are simply marked sent by the caller.
                if (item.Url != null && item.Url.IndexOf("check", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    TrySaveFinalFiscalResult(correlationId, responseJson, item);
                    TryCompleteQueuedPrepaymentOperation(item, responseJson);
                }
                return CachedSendResult.Sent;
            }
            catch (Exception ex) when (IsConnectionFailure(ex))
            {
                RecordConnectionLost(callerName, ex);
                // The caller stops the pass, and the row remains unsent with the same RetryCount.
                return CachedSendResult.ConnectionFailed;
            }
        }

        /// <summary>
        /// Сырой HTTP-запрос без авторизации, ретраев и очереди. Используется
        /// для отправки из очереди и проверки связи и не бросает
        /// бизнес-ошибки — возвращает raw JSON, а вызывающий
        /// код решает, что с ним делать.
        /// </summary>
        private string SendRawRequestOnce(string requestJson, string url, string baseAddress, string apiKey, string callerName)
        {
            // Shares the timeout, language header and API-key rules of SendRequestOnce but neither
            // deserializes nor inspects the body. Only an empty body throws.
            var effectiveCallerName = $"{nameof(SendAuthRequest)}.{callerName ?? "Unknown"}";
            _logger.Trace($"{effectiveCallerName} :: started");

            if (string.IsNullOrEmpty(requestJson))
            {
                throw new InvalidOperationException("Параметры запроса пусты");
            }

            using (var requestCancellation = new CancellationTokenSource())
            {
                requestCancellation.CancelAfter(TimeSpan.FromSeconds(_requestTimeoutSeconds ?? 15));

                _logger.Trace($"{effectiveCallerName} :: Path {url}");
                _logger.Trace($"{effectiveCallerName} :: >>> {SanitizeJsonForLog(requestJson)}");

                using (var content = new StringContent(requestJson, Encoding.UTF8, "application/json"))
                {
                    // Resolved with the same override precedence as every other request, so queued
                    // rows follow the active alternative domain.
                    var uri = BuildRequestUri(url, baseAddress);

                    var httpRequest = new HttpRequestMessage
                    {
                        Content = content,
                        Method = HttpMethod.Post,
                        RequestUri = uri
                    };

                    if (!string.IsNullOrWhiteSpace(_language))
                    {
                        httpRequest.Headers.TryAddWithoutValidation("Accept-Language", _language);
                    }

                    var effectiveApiKey = string.IsNullOrEmpty(apiKey) ? _apiKey : apiKey;
                    if (string.IsNullOrEmpty(effectiveApiKey))
                    {
                        throw new InvalidOperationException("API Key не задан.");
                    }
                    httpRequest.Headers.Add("X-API-KEY", effectiveApiKey);

                    // Transport failures and timeouts throw from here. The callers,
                    // TrySendCachedRequest and TryCheckConnectionOnce, classify them with
                    // IsConnectionFailure.
                    var response = _client
                        .SendAsync(httpRequest, requestCancellation.Token)
                        .ConfigureAwait(false)
                        .GetAwaiter()
                        .GetResult();

                    try
                    {
                        _logger.Trace($"{effectiveCallerName} :: Status code {response.StatusCode}");

                        var json = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        if (string.IsNullOrEmpty(json))
                        {
                            throw new InvalidOperationException("Ответ от сервера пустой");
                        }

                        _logger.Trace($"{effectiveCallerName} :: <<< {SanitizeJsonForLog(json)}");

                        // Попытки, дошедшие до сервера (в том числе с бизнес-ошибкой),
                        // считаем подтверждением живой связи.
                        MarkConnectionRestored(callerName);

                        // The unmodified JSON is returned; parsing and error handling are left to
                        // the caller.
                        return json;
                    }
                    finally
                    {
                        response?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Records a provisional, non-final offline entry for a check that was queued instead of
        /// sent. The key is the correlation id, or the request's ExternalCheckNumber when that id
        /// is blank.
        /// </summary>
        private void TryUpsertQueuedFiscalResult(CheckRequest request, string correlationId)
        {
            if (_dbContext == null || request == null)
            {
                return;
            }

            // Both keys blank means there is nothing to key the row by, so no row is written.
            var externalCheckNumber = string.IsNullOrWhiteSpace(correlationId)
                ? request.ExternalCheckNumber
                : correlationId;

            if (string.IsNullOrWhiteSpace(externalCheckNumber))
            {
                return;
            }

            var now = DateTime.Now;
            var existing = _dbContext.FiscalResultCacheTable
                .FirstOrDefault(x => x.ExternalCheckNumber == externalCheckNumber);

            if (existing == null)
            {
                // The external number doubles as the check number until the server's reply
                // arrives. The date uses the invariant format dd.MM.yyyy HH:mm:ss, for example
                // 05.03.2024 14:07:09.
                _dbContext.Insert(new FiscalResultCache
                {
                    ExternalCheckNumber = externalCheckNumber,
                    CashboxUniqueNumber = request.CashboxUniqueNumber,
                    IsFinal = false,
                    CheckNumber = externalCheckNumber,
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
            }
            else
            {
                // An existing row has IsFinal set to false and OfflineMode to true, and gets the
                // request's metadata, while its check number, ticket links, shift and stored
                // response are kept.
                _dbContext.FiscalResultCacheTable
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

        /// <summary>
        /// Turns a replayed check's raw JSON reply into a final cache row keyed by the external
        /// check number. Parse or database errors are logged and swallowed, so the queue row is
        /// still marked sent.
        /// </summary>
        private void TrySaveFinalFiscalResult(string externalCheckNumber, string responseJson, RequestCache sourceRequest)
        {
            if (_dbContext == null || string.IsNullOrWhiteSpace(externalCheckNumber) || string.IsNullOrWhiteSpace(responseJson))
            {
                return;
            }

            try
            {
                // Reads fields by name from Data instead of deserializing, so missing fields
                // simply become null.
                var root = JObject.Parse(responseJson);
                // A reply without a Data object, for example an error envelope, leaves the cache
                // unchanged.
                if (!(root["Data"] is JObject data))
                {
                    return;
                }

                var checkNumber = data["CheckNumber"]?.Value<string>();
                var ticketUrl = data["TicketUrl"]?.Value<string>();
                var ticketPrintUrl = data["TicketPrintUrl"]?.Value<string>();
                var responseDateTime = data["DateTime"]?.Value<string>();
                var shiftNumber = data["ShiftNumber"]?.Value<int?>();
                // CashboxOfflineMode takes precedence over OfflineMode, and false is used when
                // neither is present.
                var ofd = data["CashboxOfflineMode"]?.Value<bool?>() ?? data["OfflineMode"]?.Value<bool?>() ?? false;
                // The cashbox number comes from the nested Data.Cashbox.UniqueNumber value, not
                // from the request.
                var cashboxUniqueNumber = data["Cashbox"]?["UniqueNumber"]?.Value<string>();
                var now = DateTime.Now;
                var existing = _dbContext.FiscalResultCacheTable
                    .FirstOrDefault(x => x.ExternalCheckNumber == externalCheckNumber);

                if (existing == null)
                {
                    _dbContext.Insert(new FiscalResultCache
                    {
                        ExternalCheckNumber = externalCheckNumber,
                        CashboxUniqueNumber = cashboxUniqueNumber,
                        IsFinal = true,
                        CheckNumber = checkNumber,
                        TicketUrl = ticketUrl,
                        TicketPrintUrl = ticketPrintUrl,
                        ShiftNumber = shiftNumber,
                        DateTime = responseDateTime,
                        OfflineMode = ofd,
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
                    // Fields missing from the reply keep their stored values, so a provisional row
                    // keeps its metadata. OfflineMode, ResponseJson and IsFinal are always
                    // overwritten.
                    _dbContext.FiscalResultCacheTable
                        .Where(x => x.Id == existing.Id)
                        .Set(x => x.CashboxUniqueNumber, cashboxUniqueNumber ?? existing.CashboxUniqueNumber)
                        .Set(x => x.IsFinal, true)
                        .Set(x => x.CheckNumber, checkNumber ?? existing.CheckNumber)
                        .Set(x => x.TicketUrl, ticketUrl ?? existing.TicketUrl)
                        .Set(x => x.TicketPrintUrl, ticketPrintUrl ?? existing.TicketPrintUrl)
                        .Set(x => x.ShiftNumber, shiftNumber ?? existing.ShiftNumber)
                        .Set(x => x.DateTime, responseDateTime ?? existing.DateTime)
                        .Set(x => x.OfflineMode, ofd)
                        .Set(x => x.ResponseJson, responseJson)
                        .Set(x => x.OrderId, sourceRequest?.OrderId ?? existing.OrderId)
                        .Set(x => x.ChequeId, sourceRequest?.ChequeId ?? existing.ChequeId)
                        .Set(x => x.Refund, sourceRequest?.Refund ?? existing.Refund)
                        .Set(x => x.PrepaymentId, sourceRequest?.PrepaymentId ?? existing.PrepaymentId)
                        .Set(x => x.UpdatedDateTime, now)
                        .Update();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn($"{nameof(SendAuthRequest)}.{nameof(TrySaveFinalFiscalResult)} :: failed to persist final response: {ex.Message}");
            }
        }

        /// <summary>Дополняет контекст квитанции (ИП и т.п.) из онлайн-ответа кассы на чек.</summary>
        private void TryMergeReceiptContextFromCheckResponse(CheckResponse response, string cashBoxNoFromRequest)
        {
            // Offline responses are skipped, so only online replies contribute receipt context.
            if (_dbContext == null || response == null || response.CashboxOfflineMode)
            {
                return;
            }

            var merge = ReceiptContextData.FromCheckResponse(response);
            if (merge == null)
            {
                return;
            }

            // The cashbox number in the request is preferred. The client's current cashbox is used
            // only when it is blank, and with neither there is no row to merge into.
            var cash = !string.IsNullOrWhiteSpace(cashBoxNoFromRequest)
                ? cashBoxNoFromRequest
                : _cashBoxNo;
            if (string.IsNullOrWhiteSpace(cash))
            {
                return;
            }

            // A database failure is logged and swallowed, so the check result is still returned to
            // the caller.
            try
            {
                _dbContext.UpsertReceiptContextMerge(cash, merge);
            }
            catch (Exception ex)
            {
                _logger.Warn($"{nameof(WebKassaHttpClient)}.{nameof(TryMergeReceiptContextFromCheckResponse)} :: {ex.Message}");
            }
        }

        /// <summary>
        /// Public counterpart for X reports. It always merges into the client's current cashbox and
        /// skips work when that cashbox, the report or the context is missing.
        /// </summary>
        public void TryMergeReceiptContextFromXReport(ZXReportResponse xReport)
        {
            if (_dbContext == null || xReport == null || string.IsNullOrWhiteSpace(_cashBoxNo))
            {
                return;
            }

            var merge = ReceiptContextData.FromXReport(xReport);
            if (merge == null)
            {
                return;
            }

            try
            {
                _dbContext.UpsertReceiptContextMerge(_cashBoxNo, merge);
            }
            catch (Exception ex)
            {
                _logger.Warn($"{nameof(WebKassaHttpClient)}.{nameof(TryMergeReceiptContextFromXReport)} :: {ex.Message}");
            }
        }

        /// <summary>
        /// Stores the reply of a check fiscalized online as a final cache row. It reuses an
        /// existing row, such as a provisional one, when the external check number matches.
        /// </summary>
        private void TrySaveImmediateFiscalResult(CheckRequest request, CheckResponse response)
        {
            if (_dbContext == null || request == null || response == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(request.ExternalCheckNumber))
            {
                return;
            }

            // Local time is used for the audit columns, as in the other cache writes.
            var now = DateTime.Now;
            var existing = _dbContext.FiscalResultCacheTable
                .FirstOrDefault(x => x.ExternalCheckNumber == request.ExternalCheckNumber);

            if (existing == null)
            {
                _dbContext.Insert(new FiscalResultCache
                {
                    ExternalCheckNumber = request.ExternalCheckNumber,
                    CashboxUniqueNumber = request.CashboxUniqueNumber,
                    IsFinal = true,
                    CheckNumber = response.CheckNumber,
                    TicketUrl = response.TicketUrl,
                    TicketPrintUrl = response.TicketPrintUrl,
                    ShiftNumber = response.ShiftNumber,
                    DateTime = response.DateTime,
                    OfflineMode = response.CashboxOfflineMode,
                    ResponseJson = JsonExtension.ToJson(response),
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
                // Like the replay path, null response values keep the stored ones, but
                // ShiftNumber, Refund, OfflineMode and the serialized reply always take the new
                // values.
                _dbContext.FiscalResultCacheTable
                    .Where(x => x.Id == existing.Id)
                    .Set(x => x.CashboxUniqueNumber, request.CashboxUniqueNumber ?? existing.CashboxUniqueNumber)
                    .Set(x => x.IsFinal, true)
                    .Set(x => x.CheckNumber, response.CheckNumber ?? existing.CheckNumber)
                    .Set(x => x.TicketUrl, response.TicketUrl ?? existing.TicketUrl)
                    .Set(x => x.TicketPrintUrl, response.TicketPrintUrl ?? existing.TicketPrintUrl)
                    .Set(x => x.ShiftNumber, response.ShiftNumber)
                    .Set(x => x.DateTime, response.DateTime ?? existing.DateTime)
                    .Set(x => x.OfflineMode, response.CashboxOfflineMode)
                    .Set(x => x.ResponseJson, JsonExtension.ToJson(response))
                    .Set(x => x.OrderId, request.OrderId ?? existing.OrderId)
                    .Set(x => x.ChequeId, request.ChequeId ?? existing.ChequeId)
                    .Set(x => x.Refund, request.Refund)
                    .Set(x => x.PrepaymentId, request.PrepaymentId ?? existing.PrepaymentId)
                    .Set(x => x.UpdatedDateTime, now)
                    .Update();
            }
        }

        /// <summary>
        /// Copies the queue row together with the final response and error details into the
        /// dead-letter table. The source row is not deleted here; the flush marks it sent so it
        /// leaves the queue.
        /// </summary>
        private void MoveToDeadLetter(RequestCache item, string responseJson, int? errorCode, string errorText, int retryCount)
        {
            if (_dbContext == null || item == null)
            {
                return;
            }

            // The same correlation fallback as in TrySendCachedRequest, so dead-letter rows can be
            // matched to fiscal-cache rows by external check number.
            var correlationId = string.IsNullOrWhiteSpace(item.CorrelationId)
                ? GetCorrelationIdFromRequestJson(item.RequestBodyJson)
                : item.CorrelationId;
            // Both timestamps use the moment of dead-lettering, not the row's original attempt
            // times.
            _dbContext.Insert(new DeadLetterQueue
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

        /// <summary>
        /// After a queued request succeeds (or is reported with code 14), updates the linked
        /// prepayment state. Rows without a flow type are ignored.
        /// </summary>
        private void TryCompleteQueuedPrepaymentOperation(RequestCache item, string responseJson)
        {
            if (_dbContext == null || item == null || item.FlowType == null)
            {
                return;
            }

            try
            {
                _logger.Trace($"{nameof(SendAuthRequest)}.{nameof(TryCompleteQueuedPrepaymentOperation)} :: start | RequestId={item.Id} FlowType={item.FlowType} OrderId={item.OrderId} PrepaymentId={item.PrepaymentId}");
                // PrepaymentRefund is the only flow type handled. Every other flow type leaves the
                // method with no change.
                if (item.FlowType == FiscalOperationFlowType.PrepaymentRefund)
                {
                    if (!item.OrderId.HasValue)
                    {
                        return;
                    }

                    if (!item.PrepaymentId.HasValue)
                    {
                        return;
                    }

                    // Both OrderId and PrepaymentId are needed to find the source prepayment. If
                    // it is already refunded or missing, only a trace line is written.
                    var source = _dbContext.GetUnrefundedPrepayment(item.OrderId.Value, item.PrepaymentId.Value);
                    if (source != null)
                    {
                        // The server's raw response is stored with the Sent state.
                        _dbContext.MarkPrepaymentRefunded(source.Id, FiscalOperationProcessState.Sent, responseJson);
                        _logger.Trace($"{nameof(SendAuthRequest)}.{nameof(TryCompleteQueuedPrepaymentOperation)} :: source marked refunded | SourceId={source.Id} PrepaymentId={source.PrepaymentId}");
                    }
                    else
                    {
                        _logger.Trace($"{nameof(SendAuthRequest)}.{nameof(TryCompleteQueuedPrepaymentOperation)} :: source not found | OrderId={item.OrderId} PrepaymentId={item.PrepaymentId}");
                    }
                    return;
                }

            }
            catch (Exception ex)
            {
                _logger.Warn($"{nameof(SendAuthRequest)}.{nameof(TryCompleteQueuedPrepaymentOperation)} :: failed to update prepayment state: {ex.Message}");
            }
        }

        /// <summary>
        /// Codes 2 and 505 stay in the queue indefinitely; every other code, and null, is subject
        /// to the dead-letter limit.
        /// </summary>
        internal static bool IsRetriableBusinessError(int? code)
            => code == 2 || code == 505;

        /// <summary>
        /// Returns the code and text of the first Errors entry, or null when the JSON is blank,
        /// unparsable, or has no object as its first error.
        /// </summary>
        private static ResponseErrorInfo TryGetFirstResponseError(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
            {
                return null;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                if (!(root["Errors"] is JArray errors) ||
                    !(errors.FirstOrDefault() is JObject firstError))
                {
                    return null;
                }

                return new ResponseErrorInfo
                {
                    Code = firstError["Code"]?.Value<int?>(),
                    Text = firstError["Text"]?.Value<string>()
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies order, cheque, refund, prepayment and flow metadata from check requests. Any
        /// other request type yields an empty instance with Refund false.
        /// </summary>
        private static RequestMetadata ExtractRequestMetadata<TRequest>(TRequest requestBody)
            where TRequest : class, new()
        {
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

        /// <summary>
        /// Prefers ExternalCheckNumber over CorrelationId. GetCorrelationId uses the opposite
        /// order, because there CorrelationId is looked up first.
        /// </summary>
        private static string GetCorrelationIdFromRequestJson(string requestJson)
        {
            if (string.IsNullOrWhiteSpace(requestJson))
            {
                return null;
            }

            try
            {
                var root = JObject.Parse(requestJson);
                return root["ExternalCheckNumber"]?.Value<string>() ??
                       root["CorrelationId"]?.Value<string>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Offline-style reply for a queued check. The check number is the caller's
        /// ExternalCheckNumber, or fixed placeholder text when that is blank.
        /// </summary>
        private static CheckResponse BuildQueuedCheckResponse(CheckRequest request)
        {
            var now = DateTime.Now;
            var dateTime = now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            var checkNumber = request?.ExternalCheckNumber;
            const string queueTicketText =
                "Чек принят в оффлайн-очередь. Будет отправлен в ОФД автоматически после восстановления связи.";

            // Both ticket fields hold a human-readable notice instead of a link, so anything that
            // shows or prints them displays that text.
            return new CheckResponse
            {
                CashboxOfflineMode = true,
                OfflineMode = true,
                StartOfflineMode = dateTime,
                DateTime = dateTime,
                CheckNumber = string.IsNullOrWhiteSpace(checkNumber) ? "ОЧЕРЕДЬ" : checkNumber,
                TicketUrl = queueTicketText,
                TicketPrintUrl = queueTicketText
            };
        }

        /// <summary>
        /// Offline-style reply for a queued cash operation that echoes the requested sum and marks
        /// both offline flags.
        /// </summary>
        private static MoneyOperationResponse BuildQueuedMoneyOperationResponse(MoneyOperationRequest request)
        {
            var now = DateTime.Now;
            var dateTime = now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);

            return new MoneyOperationResponse
            {
                CashboxOfflineMode = true,
                OfflineMode = true,
                DateTime = dateTime,
                Sum = request?.Sum
            };
        }

        /// <summary>
        /// Always logs the reason, and with a database context opens an outage row unless one is
        /// already open, so repeated failures during one outage produce a single row.
        /// </summary>
        private void RecordConnectionLost(string callerName, Exception ex)
        {
            var reason = ex == null ? "Connection lost" : ex.Message;
            _logger.Warn($"SendAuthRequest.{callerName ?? "Unknown"} :: {reason}");
            if (_dbContext == null)
            {
                return;
            }

            lock (_connectionLock)
            {
                // An open row has a loss time and no restore time. MarkConnectionRestored closes
                // it, and the pair forms one outage interval.
                var open = _dbContext.ConnectionDataTable
                    .FirstOrDefault(x => x.LostConnectionDateTime != null && x.RestoreConnectionDateTime == null);
                if (open == null)
                {
                    _dbContext.Insert(new ConnectionData
                    {
                        LostConnectionDateTime = DateTime.Now,
                        RestoreConnectionDateTime = null
                    });
                }
            }
        }

        /// <summary>
        /// Closes the first open outage row with the current local time. Nothing happens when no
        /// outage is open or no context is set.
        /// </summary>
        private void MarkConnectionRestored(string callerName)
        {
            if (_dbContext == null)
            {
                return;
            }

            lock (_connectionLock)
            {
                var open = _dbContext.ConnectionDataTable
                    .FirstOrDefault(x => x.LostConnectionDateTime != null && x.RestoreConnectionDateTime == null);

                if (open != null)
                {
                    _dbContext.ConnectionDataTable
                        .Where(x => x.Id == open.Id)
                        .Set(x => x.RestoreConnectionDateTime, DateTime.Now)
                        .Update();

                    _logger.Trace($"{nameof(SendAuthRequest)}.{callerName ?? "Unknown"} :: Connection restored");
                }
            }
        }

        /// <summary>
        /// Probe used before a queue flush. It returns false only for transport failures or
        /// timeouts.
        /// </summary>
        private bool TryCheckConnectionOnce()
        {
            try
            {
                var requestJson = JsonExtension.ToJson(new CashBoxClientInfoRequest
                {
                    Token = _token,
                    CashboxUniqueNumber = _cashBoxNo
                });

                // The response body is not inspected, so a business error such as an expired token
                // still counts as a live connection.
                SendRawRequestOnce(requestJson, "api-portal/v4/cashbox/client-info", null, null, nameof(CheckConnection));
                return true;
            }
            catch (Exception ex) when (IsConnectionFailure(ex))
            {
                return false;
            }
            catch
            {
                // Other failures, for example a missing API key or an empty body, also count as
                // connected, and the flush then goes ahead.
                return true;
            }
        }

        /// <summary>
        /// Replaces the value of an existing top-level Token property and writes the JSON without
        /// indentation. JSON without that property, invalid JSON, or a blank token returns the
        /// input unchanged.
        /// </summary>
        private static string UpdateTokenInJson(string json, string token)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(token))
            {
                return json;
            }

            try
            {
                var jObject = JObject.Parse(json);
                if (jObject["Token"] != null)
                {
                    jObject["Token"] = token;
                    return jObject.ToString(Formatting.None);
                }
            }
            catch
            {
                // Если парсинг не работает, возвращаем исходный JSON.
            }

            return json;
        }

        /// <summary>
        /// Finds the property by name via reflection: CorrelationId if the type declares it,
        /// otherwise ExternalCheckNumber.
        /// </summary>
        private static string GetCorrelationId(object requestBody)
        {
            if (requestBody == null)
            {
                return null;
            }

            var t = requestBody.GetType();
            // The fallback depends on whether the property exists, not on its value. A type that
            // declares CorrelationId with a null value therefore yields null even if it also has
            // ExternalCheckNumber.
            var prop = t.GetProperty("CorrelationId") ?? t.GetProperty("ExternalCheckNumber");
            return prop?.GetValue(requestBody)?.ToString();
        }

        /// <summary>
        /// Treats HttpRequestException and TaskCanceledException, at any depth of the
        /// InnerException chain, as a lost connection. Timeouts from CancelAfter therefore take the
        /// same path as an unreachable host.
        /// </summary>
        private static bool IsConnectionFailure(Exception ex)
        {
            if (ex is HttpRequestException)
            {
                return true;
            }

            if (ex is TaskCanceledException)
            {
                return true;
            }

            return ex.InnerException != null && IsConnectionFailure(ex.InnerException);
        }

        /// <summary>
        /// True only for parsable JSON whose top-level Errors is a non-empty array. Parse failures
        /// count as no errors, so the caller treats such a reply as success.
        /// </summary>
        private static bool ResponseHasErrors(string responseJson)
        {
            if (string.IsNullOrEmpty(responseJson))
            {
                return false;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                return root["Errors"] is JArray errors && errors.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Scans every Errors entry for the code. An entry whose Code is not an integer makes the
        /// lookup throw, which is caught and reported as false.
        /// </summary>
        private static bool ResponseHasErrorCode(string responseJson, int code)
        {
            if (string.IsNullOrEmpty(responseJson))
            {
                return false;
            }

            try
            {
                var root = JObject.Parse(responseJson);
                if (!(root["Errors"] is JArray errors) || errors.Count == 0)
                {
                    return false;
                }

                foreach (var err in errors)
                {
                    var errCode = err["Code"]?.Value<int>();
                    if (errCode == code)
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

        /// <summary>
        /// Маскирует чувствительные поля (Token, Password, Login, контакты покупателя) только для логов.
        /// Рабочий JSON, отправляемый в сеть, НЕ модифицируется.
        /// </summary>
        private static string SanitizeJsonForLog(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return json;
            }

            try
            {
                // Each listed name is masked case-insensitively at every depth.
                var token = JToken.Parse(json);
                MaskJsonPropertyRecursive(token, "Token");
                MaskJsonPropertyRecursive(token, "Password");
                MaskJsonPropertyRecursive(token, "Login");
                MaskJsonPropertyRecursive(token, "CustomerEmail");
                MaskJsonPropertyRecursive(token, "CustomerPhone");
                MaskJsonPropertyRecursive(token, "CustomerXin");
                // JToken.ToString() produces indented output, so a masked body spans several log
                // lines; unparsable input is logged as it came in.
                return token.ToString();
            }
            catch
            {
                // В случае ошибки парсинга (например, невалидный JSON или не JSON) возвращаем исходную строку
                return json;
            }
        }

        /// <summary>
        /// Walks objects and arrays depth-first. A matching property's whole value, even an object
        /// or array, becomes "***", and its children are not visited.
        /// </summary>
        private static void MaskJsonPropertyRecursive(JToken token, string propertyName)
        {
            if (token == null)
            {
                return;
            }

            if (token.Type == JTokenType.Object)
            {
                // The loop runs over a snapshot of the properties, so replacing values does not
                // enumerate the live property collection while it changes.
                foreach (var prop in ((JObject)token).Properties().ToList())
                {
                    if (string.Equals(prop.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        prop.Value = "***";
                    }
                    else
                    {
                        MaskJsonPropertyRecursive(prop.Value, propertyName);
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

        private Task ResendPendingMessagesLoopAsync(CancellationToken cancellationToken)
        {
            _logger?.Debug($"{nameof(WebKassaHttpClient)}.{nameof(ResendPendingMessagesLoopAsync)} :: Resend loop started.");
            _logger?.Debug($"{nameof(WebKassaHttpClient)}.{nameof(ResendPendingMessagesLoopAsync)} :: Resend loop finished.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancels the resend loop, waits up to two seconds for it, then disposes the injected
        /// HttpClient and the token source. Calls after the first do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The flag is set before any cleanup, so a failure during cleanup cannot lead to it
            // being repeated.
            _isDisposed = true;
            _resendCancellation?.Cancel();
            try
            {
                // Wait failures, including a faulted or cancelled loop task, are swallowed so that
                // disposal always completes.
                _resendTask?.Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // Ignore shutdown wait failures.
            }

            // The HttpClient was injected but is disposed here, so it must not be shared with code
            // that outlives this instance.
            _client.Dispose();
            _resendCancellation?.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Pairs a parsed response envelope with the domains read from the AlternativeDomainNames
        /// header. After an alternative-domain retry the domains are null, since that information
        /// is no longer used.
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

        /// <summary>
        /// Классификация результата строгой отправки из очереди.
        /// — <see cref="Sent"/> — сервер принял запрос (или дубликат с кодом 14);
        /// — <see cref="Deferred"/> — запрос остаётся в очереди
        ///   (retriable бизнес-ошибка или non-retriable в пределах лимита);
        /// — <see cref="DeadLettered"/> — переведён в DLQ после лимита retry;
        /// — <see cref="ConnectionFailed"/> — связь пропала, нужна пауза.
        /// </summary>
        private enum CachedSendResult
        {
            Sent,
            Deferred,
            DeadLettered,
            ConnectionFailed
        }

        /// <summary>
        /// Code is nullable because the first error may lack a Code value or have one that cannot
        /// be read as an integer.
        /// </summary>
        private sealed class ResponseErrorInfo
        {
            public int? Code { get; set; }
            public string Text { get; set; }
        }

        /// <summary>
        /// Order, cheque, refund, prepayment and flow values taken from a check request.
        /// </summary>
        private sealed class RequestMetadata
        {
            public Guid? OrderId { get; set; }
            public Guid? ChequeId { get; set; }
            public bool Refund { get; set; }
            public Guid? PrepaymentId { get; set; }
            public FiscalOperationFlowType? FlowType { get; set; }
        }
    }
}
