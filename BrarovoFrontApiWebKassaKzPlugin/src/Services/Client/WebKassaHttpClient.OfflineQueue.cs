/*
 * Saves a request that could not be delivered into the local RequestCache table so it can be sent
 * later. Only cheque and money-operation requests are accepted, and nothing is stored without a
 * database factory and a cash box number. Before the insert, the queue is capped by row count and
 * by the total length of the stored JSON. Each row starts unsent with a retry count of zero and
 * carries identifiers taken from the request. A cheque also gets a queued fiscal result under the
 * same correlation id, and any exception is logged and returned as false.
 */
using System;
using System.Linq;
using LinqToDB;
using Brarovo.Front.Api.WebKassaKzPlugin.Constants;
using Brarovo.Front.Api.WebKassaKzPlugin.Helpers;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Sql;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.Client
{
    internal partial class WebKassaHttpClient
    {
        /// <summary>
        /// Ставит запрос в оффлайн-очередь (RequestCache). В очередь попадают только чеки и
        /// внесения/изъятия: отчёты и служебные запросы при повторе позже были бы неверны (Z-отчёт
        /// закрыл бы смену). Для чека пишется заготовка фискального результата, которую заменит
        /// итоговый результат после доставки. Возвращает true, только если строка сохранена.
        /// </summary>
        private bool TryEnqueueFailedRequest<TRequest>(TRequest requestBody, string url, string callerName)
            where TRequest : class, new()
        {
            if (!(requestBody is CheckRequest || requestBody is MoneyOperationRequest))
                return false;

            if (_dbContextFactory == null || string.IsNullOrWhiteSpace(_cashBoxNo))
                return false;

            var requestName = $"SendAuthRequest.{callerName ?? "Unknown"}";
            try
            {
                // Computed once and shared by the queue row, the fiscal result placeholder and the
                // log lines, so all three can be matched later.
                var correlationId = GetCorrelationId(requestBody);
                var body = requestBody.ToJson();
                using (var db = _dbContextFactory.Create(_cashBoxNo))
                {
                    if (db == null || string.IsNullOrEmpty(body))
                        return false;

                    var pending = db.PendingRequests();
                    var count = pending.Count();
                    // Counts string length in characters, not encoded bytes. The cast to long?
                    // makes Sum over an empty queue give null, which becomes 0. For example, three
                    // rows of 1000 characters plus a new 500-character body gives 3500, which is
                    // checked against MaxQueueSizeBytes.
                    var size = pending.Sum(x => (long?)x.RequestBodyJson.Length) ?? 0;
                    if (count >= OfflineQueueLimits.MaxQueueItems || size + body.Length > OfflineQueueLimits.MaxQueueSizeBytes)
                    {
                        _logger.Error($"{requestName} :: оффлайн-очередь заполнена, запрос не поставлен | Count={count} SizeBytes={size} CorrelationId={correlationId}");
                        return false;
                    }

                    var metadata = ExtractRequestMetadata(requestBody);
                    db.Insert(new RequestCache
                    {
                        CreatedDateTime = DateTime.Now,
                        IsSent = false,
                        CorrelationId = correlationId,
                        MethodName = callerName,
                        Url = url,
                        RequestBodyJson = body,
                        OrderId = metadata.OrderId,
                        ChequeId = metadata.ChequeId,
                        Refund = metadata.Refund,
                        PrepaymentId = metadata.PrepaymentId,
                        FlowType = metadata.FlowType,
                        RetryCount = 0
                    });
                }

                // Runs after the queue context is disposed, so the placeholder is written outside
                // that database context.
                if (requestBody is CheckRequest checkRequest)
                    TryUpsertQueuedFiscalResult(checkRequest, correlationId);

                _logger.Info($"{requestName} :: запрос поставлен в оффлайн-очередь | Url={url} CorrelationId={correlationId}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"{requestName} :: не удалось поставить запрос в оффлайн-очередь | Url={url}", ex);
                return false;
            }
        }
    }
}
